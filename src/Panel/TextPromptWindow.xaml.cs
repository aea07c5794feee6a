using System;
using System.Windows;
using System.Windows.Input;

namespace TrayApp.Panel;

/// <summary>
/// Reusable single-line text prompt (title + label + textbox + validation + Cancel/OK),
/// used by save-location Create Space / Rename Space. Returns the trimmed, ACCEPTED
/// name via EnteredText; Prompt returns null on cancel.
/// </summary>
public partial class TextPromptWindow : Window
{
    /// <summary>
    /// Optional check run on the trimmed, non-empty name; it returns an error message to show, or
    /// null to accept.
    /// </summary>
    private readonly Func<string, string?>? _validate;

    public string EnteredText { get; private set; } = "";

    public TextPromptWindow(string title, string label, string initialText,
        Func<string, string?>? validate = null)
    {
        InitializeComponent();
        TitleBarText.Text = title;
        LabelText.Text = label;
        NameInput.Text = initialText;
        _validate = validate;

        // Focus and select-all wait for Loaded, so typing replaces the initial text straight away.
        Loaded += (_, _) =>
        {
            NameInput.Focus();
            NameInput.SelectAll();
        };
    }

    /// <summary>
    /// Shows the prompt modally; returns the accepted (trimmed) name, or null if the
    /// user cancelled.
    /// </summary>
    public static string? Prompt(Window owner, string title, string label,
        string initialText = "", Func<string, string?>? validate = null)
    {
        var dlg = new TextPromptWindow(title, label, initialText, validate)
        {
            Owner = owner
        };
        bool? result = dlg.ShowDialog();
        // Anything but true, including closing by other means, counts as cancel and yields null.
        return result == true ? dlg.EnteredText : null;
    }

    // ---- Title bar: drag ----

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    // ---- Cancel / OK ----

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnOkClicked(object sender, RoutedEventArgs e) => TryAccept();

    private void OnNameInputKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marked handled so Enter and Escape act only through this handler.
            e.Handled = true;
            TryAccept();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            OnCancelClicked(sender, e);
        }
    }

    private void TryAccept()
    {
        string name = NameInput.Text.Trim();
        // Whitespace-only input trims to empty and is refused before the validator runs, so
        // validators never see an empty name.
        if (string.IsNullOrWhiteSpace(name))
        {
            ErrorText.Text = "Enter a name first.";
            return;
        }

        string? reason = _validate?.Invoke(name);
        if (reason != null)
        {
            ErrorText.Text = reason;
            return;
        }

        // EnteredText is set only on acceptance; on cancel it keeps its previous value.
        EnteredText = name;
        DialogResult = true;
        Close();
    }
}
