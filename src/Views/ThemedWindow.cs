/*
 * Base window that takes its style from the "DialogWindow" resource, centres on its owner, and
 * wires the template's PART_Close button and PART_TitleBar border for closing, maximize toggling
 * and dragging.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Talmerel.Views;

public class ThemedWindow : Window
{
    public ThemedWindow()
    {
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(StyleProperty, "DialogWindow");
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_Close") is Button button)
        {
            button.Click += (_, _) => Close();
        }
        if (GetTemplateChild("PART_TitleBar") is Border titleBar)
        {
            titleBar.MouseLeftButtonDown += OnTitleBarMouseDown;
        }
    }

    private void OnTitleBarMouseDown(object? sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }
        // A double-click toggles maximize only when the window can resize; otherwise it falls
        // through to DragMove.
        if (e.ClickCount == 2 && ResizeMode != ResizeMode.NoResize)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            return;
        }
        DragMove();
    }
}
