/*
 * Loads the embedded legal text into the text box once at construction; the stream and reader are
 * disposed when the constructor ends.
 */
namespace Talmerel.Views;

public partial class LegalWindow : ThemedWindow
{
    public LegalWindow()
    {
        InitializeComponent();
        using var stream = typeof(LegalWindow).Assembly.GetManifestResourceStream("Talmerel.Legal.txt")!;
        using var reader = new System.IO.StreamReader(stream);
        LegalText.Text = reader.ReadToEnd();
    }

    private void Close_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
}
