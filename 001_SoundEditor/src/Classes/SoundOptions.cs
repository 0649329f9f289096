 
/*
 * Public mutable fields hold a repeat flag (false by default), a volume starting at 1, and a file
 * path starting empty.
 */
namespace SoundEditor.Classes
{
    public class SoundOptions
    {
        public bool repeat;
        public float volume = 1;
        public string pathToFile = string.Empty;
 
        public SoundOptions()
        {
        }
    }
}
