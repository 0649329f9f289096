/*
 * Base window that the user can drag by pressing on its own background; clicks on child elements
 * are ignored. Mouse down captures the mouse and stores the press point relative to the window,
 * mouse move shifts the window while the left button is held, and mouse up releases capture and
 * ends the drag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VideoEditor
{
    public class MovedWindow : Window 
    {
        private Point offsetPosition;
        private DateTime TimeLastClick;

        public MovedWindow()
        {
            MouseMove += MoveElement_MouseMove;
            MouseUp += MoveElement_MouseUp;
            PreviewMouseDown += MoveElement_MouseDown;
        }

        private void MoveElement_MouseUp(object sender, MouseButtonEventArgs e)
        {
            TimeLastClick = DateTime.Now;
            if (e.Source != this) return;
            if (Mouse.Captured == null) return;
            Mouse.Capture(null);
            // An X of zero marks "not dragging", which MouseMove checks before moving.
            offsetPosition.X = 0;
            e.Handled = true;
        }

        private void MoveElement_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Source != this || Mouse.Captured != this) return;
            if (e.LeftButton == MouseButtonState.Pressed && offsetPosition.X != 0)
            {
                Point actualPoint = e.GetPosition(this);
                // The cursor stays near the stored point as the window follows it, so the
                // difference is the movement since the last step: press at (50,10), cursor at
                // (55,12) gives Left +5, Top +2.
                Left += actualPoint.X - offsetPosition.X;
                Top += actualPoint.Y - offsetPosition.Y;
                e.Handled = true;
            }
        }

        private void MoveElement_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.Source != this) return;
            Mouse.Capture(this);
            offsetPosition = e.GetPosition(this);
            e.Handled = true;
        }
    }
}
