/*
 * Shows a modal dialog where an admin picks a rejection reason and writes a note, then returns the
 * chosen reason code and the trimmed note, or null when the window closes without submitting. Show
 * builds the instance through the private constructor, sets the subject, calls Refresh and blocks
 * on ShowDialog. The reason and note change handlers call Refresh to keep the label, the hint and
 * the submit button in line with the note rule. Submit_Click checks the same rule before it stores
 * the result.
 */
using System.Windows;
using System.Windows.Controls;

namespace Zalredex.App.Windows;

// Admin'in reddederken durumunu ve nedenini seçebildiği pencere. Görünüm mantığı
// Refresh'te toplanır.
public partial class RejectDialog : global::System.Windows.Window
{
    public const int NoteMinLength = 5;

    /// <summary>
    /// Code is what the dialog returns as Status, and Label is the text shown in the list. The
    /// array order sets the list order, and the first entry is preselected.
    /// </summary>
    public static readonly (string Code, string Label)[] Reasons =
    [
        ("anlam", "Anlam hatası"),
        ("dil", "Yazım / dil bilgisi"),
        ("terim", "Sözlükle çelişen terim"),
        ("uslup", "Üslup / ton uyumsuz"),
        ("spam", "Spam ya da ilgisiz"),
        ("diger", "Diğer"),
    ];

    /// <summary>
    /// This stays null unless Submit_Click accepts the input, so Esc, Cancel or the window's close
    /// button all make Show return null.
    /// </summary>
    private (string Status, string Note)? _result;

    private RejectDialog()
    {
        InitializeComponent();
        Theme.UiScale.Apply(this);

        foreach ((string code, string label) in Reasons)
        {
            // Each item carries its code in Tag, which NeedsNote and Submit_Click read back.
            ReasonBox.Items.Add(new ComboBoxItem { Content = label, Tag = code, Style = (Style)FindResource("FormComboBoxItem") });
        }
        ReasonBox.SelectedIndex = 0;

        // Esc pencereyi kapatır.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Escape) return;
            e.Handled = true;
            Close();
        };
    }

    public static (string Status, string Note)? Show(string subject, global::System.Windows.Window? owner = null)
    {
        // When no owner is passed, the application's main window is used if there is one.
        var dialog = new RejectDialog { Owner = owner ?? Application.Current?.MainWindow };
        dialog.SubjectText.Text = subject;
        // Refresh runs before ShowDialog so the label, hint and button match the initial
        // selection.
        dialog.Refresh();
        dialog.ShowDialog();
        return dialog._result;
    }

    // Yalnız "Diğer" not olmadan gitmesin.
    private bool NeedsNote => (ReasonBox.SelectedItem as ComboBoxItem)?.Tag as string == "diger";

    private void Refresh()
    {
        string note = NoteBox.Text.Trim();
        NoteLabel.Text = NeedsNote ? "NOT (ZORUNLU)" : "NOT (İSTEĞE BAĞLI)";
        // The note is trimmed first, so "  abcd " counts 4 characters and keeps Submit disabled
        // under "diger". Every other reason allows an empty note.
        SubmitButton.IsEnabled = !NeedsNote || note.Length >= NoteMinLength;
        HintText.Text = NeedsNote && note.Length < NoteMinLength
            ? $"\"Diğer\" için en az {NoteMinLength} karakterlik bir not yazın."
            : "Neden katkıcıya bildirimle iletilir.";
    }

    private void Reason_Changed(object sender, SelectionChangedEventArgs e) => Refresh();

    private void Note_Changed(object sender, TextChangedEventArgs e) => Refresh();

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Submit_Click(object sender, RoutedEventArgs e)
    {
        if ((ReasonBox.SelectedItem as ComboBoxItem)?.Tag is not string status) return;
        string note = NoteBox.Text.Trim();
        // This repeats the button's rule, so a result is never stored with a short note for
        // "diger".
        if (status == "diger" && note.Length < NoteMinLength) return;
        _result = (status, note);
        Close();
    }
}
