namespace Dalvodor.Windows.ClientGate.Shell;

/// <summary>
/// The keyboard behaviour the toolkit already provides, gathered in one place
/// so an operator who asks "does arrow-keying reach the last column, and can I
/// press Enter on a stat?" gets an answer that names what the toolkit does and
/// what the harness adds rather than a shrug.
///
/// Kept in one file rather than a dialog so the answer cannot quietly fall out
/// of sync with the code it describes the way a hand-maintained shortcut sheet
/// does. Two lists, because the distinction is the point: what is substantiated
/// here and what remains a proposal with no screen reader behind it.
/// </summary>
public static class KeyboardBaseline
{
    /// <summary>Behaviour that exists in the code of this build.</summary>
    public static IReadOnlyList<KeyboardBinding> Proposed { get; } =
    [
        new("Arrow keys",
            "Move the focused cell. Cell-level focus, not row-level: an operator reading an IR column needs the cell to be the unit of attention. Provided by the toolkit."),

        new("Tab / Shift+Tab",
            "Next and previous cell, wrapping across rows. Provided by the toolkit."),

        new("Home / End",
            "First and last cell of the current row. Provided by the toolkit."),

        new("Ctrl+Home / Ctrl+End",
            "First and last cell of the whole register. On a virtualised grid this is the jump that proves the scroll extent is computed rather than measured, so the harness times it. Provided by the toolkit."),

        new("Page Up / Page Down",
            "Move by one visible page. Provided by the toolkit."),

        new("Shift + any of the above",
            "Extend the selection. Provided by the toolkit."),

        new("Ctrl+C",
            "Copy the selection as tab-separated text, which is what pastes cleanly into the spreadsheets these operators already keep. Provided by the toolkit."),

        new("Type any character",
            "Type-ahead: jumps to the next serial starting with what you type. Added by the harness."),

        new("Ctrl+F",
            "Focus the find box without leaving the keyboard. Added by the harness."),

        new("F3 / Shift+F3",
            "Next and previous match, searching serial, lot, location and match group. Added by the harness."),

        new("Ctrl+G",
            "Go to a row number. Operators work from printed pick lists that cite row numbers. Added by the harness."),

        new("F5",
            "Regenerate the register at the selected row count. Added by the harness."),

        new("Ctrl+1 / Ctrl+2",
            "Overview and cell register. Added by the harness."),

        new("Tab, then Enter",
            "Every drillable figure on the overview — each stat tile, each supplier row, each state row, each grade in the legend, each lot alert — is a real focusable button, not a painted rectangle with a mouse handler. So the whole dashboard can be walked and acted on without a mouse, and each one announces what pressing it will do rather than what it is. Added by the harness."),

        new("Alt + underlined letter",
            "Every button carries an access key. Added by the harness."),

        new("Shift+F10 / Menu key",
            "The selected row's actions — see its movements, copy a code, print — without the mouse. Provided by the toolkit on every list; the menus are the same ones the right button opens."),

        new("Windows text size",
            "The Text size slider in Settings › Accessibility scales the whole client. Added by the client: WPF does not read the setting on its own."),

        new("Windows high contrast",
            "A high-contrast theme replaces every colour token with the system colour it chose; every toned mark keeps a word beside its colour, so nothing is said by colour alone. Added by the client."),
    ];

    /// <summary>Behaviour proposed by the record but not present here.</summary>
    public static IReadOnlyList<KeyboardBinding> NotYetProposed { get; } =
    [
        new("Screen reader",
            "Automation names are set on both grids and the toolkit exposes the grid pattern, but no screen reader has been driven against this harness. The accessibility baseline in the CLIENT-DESIGN-01 record is a proposal, not a measurement."),

        new("Colour alone",
            "Covered by design rather than by a screen-reader run: every toned mark carries a word, and the high-contrast token set proves it, because there the tones collapse to the text colour. What is still untested is a screen reader reading those words in order."),

        new("F2 / Enter / Esc",
            "Edit, commit, revert. Absent because this register is read-only: the gate asks about density and navigation, and an editable grid would be measuring a different thing."),
    ];
}
