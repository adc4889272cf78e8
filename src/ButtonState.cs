/*
 * Lists the four visual states a button can be drawn in.
 */
using System.Windows;
using System.Windows.Controls;

namespace PwConverter
{
    public enum ButtonState
    {
        Normal, MouseOver, Pressed, Disabled
    }
}
