/*
 * Copies a WPF element's Uid, Canvas position and declared size into a plain object that holds
 * only data.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MotorSkill
{
    public class GuiObjectLayout
    {
        public String id { get; set; }
        public double top { get; set; }
        public double left { get; set; }
        public double height { get; set; }
        public double width { get; set; }

        public static GuiObjectLayout getGuiObjectLayoutForUIElement(UIElement uiElement)
        {
            GuiObjectLayout guiObjectLayout = new GuiObjectLayout();
            guiObjectLayout.id = uiElement.Uid;
            // Canvas.GetTop and GetLeft return NaN when the attached property was never set on the
            // element.
            guiObjectLayout.top = Canvas.GetTop(uiElement);
            guiObjectLayout.left = Canvas.GetLeft(uiElement);
            // The cast throws InvalidCastException for non-FrameworkElement input; Height and
            // Width are declared values, NaN for auto-sized elements, not rendered sizes.
            guiObjectLayout.height = ((FrameworkElement)uiElement).Height;
            guiObjectLayout.width = ((FrameworkElement)uiElement).Width;
            return guiObjectLayout;
        }
    }
}
