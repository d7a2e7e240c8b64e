/*
 * Fills this view's two lists from KeyboardBaseline, one with its Proposed entries and one with
 * those NotYetProposed.
 */
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Shell;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class KeyboardView : UserControl
{
    public KeyboardView()
    {
        InitializeComponent();

        ProposedList.ItemsSource = KeyboardBaseline.Proposed;
        GapList.ItemsSource = KeyboardBaseline.NotYetProposed;
    }
}
