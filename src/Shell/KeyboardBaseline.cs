/*
 * Holds the v1 keyboard and accessibility design as two fixed lists of bindings, each pairing a
 * key or setting label with a plain-English description. There is no logic: both lists are built
 * once, when the type is first used, through get-only property initializers, and are returned as
 * the same instances on every read. Callers receive them as IReadOnlyList, so the
 * label/description pairs come back in declaration order, and any display that walks them shows
 * the rows in that order. Nothing here checks or measures the bindings, so keeping them accurate
 * is up to whoever edits this data.
 */
using System.Collections.Generic;

namespace Dalvodor.Windows.ClientGate.Shell;

/// <summary>
/// v1 keyboard baseline, stated as design rather than measurement.
///
/// This is the CLIENT-DESIGN-01 data-grid record rendered in WPF terms. Every "Proposed"
/// row entails work the harness must implement or must prove the toolkit provides (per the
/// harness statement: the toolkit is not trusted until proven). No row is marked validated —
/// validation requires a screen reader run and is not available on this bench.
/// </summary>
public static class KeyboardBaseline
{
    /// <summary>
    /// Eighteen proposed bindings. Each description states who supplies the behaviour: "Provided by
    /// the toolkit" for standard grid navigation, "Added by the harness" for find, go-to,
    /// regenerate, view switching and access keys, and "Added by the client" for Windows text size
    /// and high contrast. Anything marked harness or client has to be implemented in this codebase,
    /// while toolkit rows still need proving. When adding a row, keep that provider wording so
    /// readers can tell the two kinds of work apart.
    /// </summary>
    public static IReadOnlyList<KeyboardBinding> Proposed { get; } = new[]
    {
        new KeyboardBinding("Arrow keys",         "Move the focused cell. Cell-level focus, not row-level: an operator reading an IR column needs the cell to be the unit of attention. Provided by the toolkit."),
        new KeyboardBinding("Tab / Shift+Tab",    "Next and previous cell, wrapping across rows. Provided by the toolkit."),
        new KeyboardBinding("Home / End",         "First and last cell of the current row. Provided by the toolkit."),
        new KeyboardBinding("Ctrl+Home / Ctrl+End", "First and last cell of the whole register. On a virtualised grid this is the jump that proves the scroll extent is computed rather than measured, so the harness times it. Provided by the toolkit."),
        new KeyboardBinding("Page Up / Page Down","Move by one visible page. Provided by the toolkit."),
        new KeyboardBinding("Shift + any of the above", "Extend the selection. Provided by the toolkit."),
        new KeyboardBinding("Ctrl+C",             "Copy the selection as tab-separated text, which is what pastes cleanly into the spreadsheets these operators already keep. Provided by the toolkit."),
        new KeyboardBinding("Type any character","Type-ahead: jumps to the next serial starting with what you type. Added by the harness."),
        new KeyboardBinding("Ctrl+F",             "Focus the find box without leaving the keyboard. Added by the harness."),
        new KeyboardBinding("F3 / Shift+F3",      "Next and previous match, searching serial, lot, location and match group. Added by the harness."),
        new KeyboardBinding("Ctrl+G",             "Go to a row number. Operators work from printed pick lists that cite row numbers. Added by the harness."),
        new KeyboardBinding("F5",                 "Regenerate the register at the selected row count. Added by the harness."),
        new KeyboardBinding("Ctrl+1 / Ctrl+2",    "Overview and cell register. Added by the harness."),
        new KeyboardBinding("Tab, then Enter",    "Every drillable figure on the overview — each stat tile, each supplier row, each state row, each grade in the legend, each lot alert — is a real focusable button, not a painted rectangle with a mouse handler. So the whole dashboard can be walked and acted on without a mouse, and each one announces what pressing it will do rather than what it is. Added by the harness."),
        new KeyboardBinding("Alt + underlined letter", "Every button carries an access key. Added by the harness."),
        new KeyboardBinding("Shift+F10 / Menu key", "The selected row's actions — see its movements, copy a code, print — without the mouse. Provided by the toolkit on every list; the menus are the same ones the right button opens."),
        new KeyboardBinding("Windows text size", "The Text size slider in Settings › Accessibility scales the whole client. Added by the client: WPF does not read the setting on its own."),
        new KeyboardBinding("Windows high contrast", "A high-contrast theme replaces every colour token with the system colour it chose; every toned mark keeps a word beside its colour, so nothing is said by colour alone. Added by the client."),
    };

    /// <summary>
    /// Three items held apart from the proposed list. Screen-reader support and colour-alone
    /// coverage are recorded as untested rather than proposed. The F2/Enter/Esc editing keys are
    /// left out on purpose because the register is read-only.
    /// </summary>
    public static IReadOnlyList<KeyboardBinding> NotYetProposed { get; } = new[]
    {
        new KeyboardBinding("Screen reader", "Automation names are set on both grids and the toolkit exposes the grid pattern, but no screen reader has been driven against this harness. The accessibility baseline in the CLIENT-DESIGN-01 record is a proposal, not a measurement."),
        new KeyboardBinding("Colour alone", "Covered by design rather than by a screen-reader run: every toned mark carries a word, and the high-contrast token set proves it, because there the tones collapse to the text colour. What is still untested is a screen reader reading those words in order."),
        new KeyboardBinding("F2 / Enter / Esc", "Edit, commit, revert. Absent because this register is read-only: the gate asks about density and navigation, and an editable grid would be measuring a different thing."),
    };
}
