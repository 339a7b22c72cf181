/*
 * Shows one game as a clickable row. The constructor fills in the name and wires the mouse
 * handlers. A left-button release reports the game through GameSelected, and the owner then calls
 * SetSelected, SetStatus and SetImage to change how the row looks. _isSelected decides whether
 * hover shading applies and which background UpdateBackground restores.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Talmerel.Models;

namespace Talmerel.Controls;

public partial class GameListItem : UserControl
{
    public GameManifest Game { get; }

    private bool _isSelected;
    public event Action<GameManifest>? GameSelected;

    public GameListItem(GameManifest game)
    {
        InitializeComponent();

        Game = game;

        GameNameText.Text = game.Name;

        MouseLeftButtonUp += OnMouseLeftButtonUp;
        MouseEnter += OnMouseEnter;
        MouseLeave += OnMouseLeave;
    }

    /// <summary>
    /// This only reports the click. The row does not mark itself selected, so the listener must
    /// call SetSelected.
    /// </summary>
    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        GameSelected?.Invoke(Game);
    }

    private void OnMouseEnter(object sender, MouseEventArgs e)
    {
        // Hover shading is RGB 35 and the selected shade is 45, so skipping here keeps a selected
        // row at its selected shade.
        if (_isSelected)
            return;

        BackgroundBorder.Background = new SolidColorBrush(
            Color.FromRgb(35, 35, 35));
    }

    private void OnMouseLeave(object sender, MouseEventArgs e)
    {
        UpdateBackground();
    }

    public void SetStatus(string text, Color color)
    {
        GameStatusText.Text = text;

        GameStatusText.Foreground =
            new SolidColorBrush(color);

        StatusIndicator.Fill =
            new SolidColorBrush(color);
    }

    public void SetSelected(bool selected)
    {
        _isSelected = selected;

        UpdateBackground();
    }

    private void UpdateBackground()
    {
        BackgroundBorder.Background =
            _isSelected
                ? new SolidColorBrush(
                    Color.FromRgb(45, 45, 45))
                : Brushes.Transparent;
    }

    public void SetImage(BitmapImage image)
    {
        GameImage.Source = image;
    }
}
