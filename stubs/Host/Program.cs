// Stands in for the host program (a messenger) that starts each editor: it creates the named shared
// memory map that the editors open, writes the request there, starts the editor, waits for it to
// exit and prints the editor's reply from the same place.
// Usage: Host.exe <editor exe> [request]
using System;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace Host
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            using (MemoryMappedFile map = MemoryMappedFile.CreateNew("SOVAMESSANGER", 1000))
            using (MemoryMappedViewAccessor accessor = map.CreateViewAccessor())
            {
                // The layout the editors read and write: a UInt16 byte length at offset 54, then
                // the UTF-8 text from offset 56.
                byte[] request = Encoding.UTF8.GetBytes(args.Length > 1 ? args[1] : string.Empty);
                if (request.Length > 0)
                {
                    accessor.Write(54, (ushort)request.Length);
                    accessor.WriteArray(56, request, 0, request.Length);
                }

                Process.Start(args[0]).WaitForExit();

                byte[] reply = new byte[accessor.ReadUInt16(54)];
                accessor.ReadArray(56, reply, 0, reply.Length);
                Console.WriteLine(Encoding.UTF8.GetString(reply));
            }
        }
    }
}
