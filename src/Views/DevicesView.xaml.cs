using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Dalvodor.Windows.ClientGate.Evidence;
using Dalvodor.Windows.ClientGate.Printing;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// The second rehearsal, and the one the pilot is judged on.
///
/// The product stops at a PDF and a download button; the driver gets a document.
/// This page closes the actual gap for cheque runs - enumerating the queues on
/// this machine and sending a sample of every kind of paper to the one chosen
/// here. It says what was sent, not what was printed: a spooler accepting a job
/// has never been the same as a cheque coming out.
/// </summary>
public partial class DevicesView : UserControl
{
    private GateEvidenceLog? evidence;
    private IReadOnlyList<PrintTarget> queues = Array.Empty<PrintTarget>();

    public DevicesView()
    {
        InitializeComponent();
    }

    public void Start(GateEvidenceLog log)
    {
        evidence = log;
        // Selecting the first queue preselects a radio through the selection handler.
        Refresh();
        // Still needed when the preselected radio was already checked, because then no Checked
        // event fires to build the preview.
        RefreshPayloadPreview();
    }

    /// <summary>
    /// Falls back to A4 whenever none of the three RAW radios is checked.
    /// </summary>
    private PrintTargetKind SelectedTarget =>
        DotMatrixRadio.IsChecked == true ? PrintTargetKind.DotMatrixEscP
        : ReceiptRadio.IsChecked == true ? PrintTargetKind.ThermalReceiptEscPos
        : LabelRadio.IsChecked == true ? PrintTargetKind.ThermalLabelZpl
        : PrintTargetKind.A4Document;

    private void OnRefreshClicked(object sender, RoutedEventArgs e) => Refresh();

    private void Refresh()
    {
        queues = PrintQueueCatalog.Enumerate();
        QueueGrid.ItemsSource = queues;

        // With no queues nothing is selected, so Send keeps its initial disabled state.
        if (queues.Count > 0)
        {
            QueueGrid.SelectedIndex = 0;
        }
    }

    private void OnQueueSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (QueueGrid.SelectedItem is not PrintTarget target)
        {
            SendButton.IsEnabled = false;
            return;
        }

        SendButton.IsEnabled = true;
        // Checking a radio fires OnTargetChanged, which rebuilds the preview; the operator can
        // still pick another kind before sending.
        Preselect(target.LikelyKind);
    }

    private void Preselect(PrintTargetKind kind)
    {
        switch (kind)
        {
            case PrintTargetKind.ThermalLabelZpl:
                LabelRadio.IsChecked = true;
                break;
            case PrintTargetKind.ThermalReceiptEscPos:
                ReceiptRadio.IsChecked = true;
                break;
            case PrintTargetKind.DotMatrixEscP:
                DotMatrixRadio.IsChecked = true;
                break;
            default:
                A4Radio.IsChecked = true;
                break;
        }
    }

    private void OnTargetChanged(object sender, RoutedEventArgs e) => RefreshPayloadPreview();

    private void RefreshPayloadPreview()
    {
        // A4Radio is checked in XAML, so its Checked event fires during InitializeComponent before
        // this later element is assigned.
        if (PayloadPreviewText == null)
        {
            return;
        }

        var target = SelectedTarget;
        if (target == PrintTargetKind.A4Document)
        {
            PayloadPreviewText.Text =
                "The A4 path has no byte payload to show. It builds a WPF FixedDocument and hands" + Environment.NewLine +
                "it to the driver, which renders it for whichever device the queue is bound to." + Environment.NewLine + Environment.NewLine +
                "That is why it is exercised beside the three RAW paths: the client has to do" + Environment.NewLine +
                "both, and they share nothing but the invoice record they are built from.";
            return;
        }

        // The payload is built on this machine, and what it contains is shown
        // rather than asked after: when a cheque run comes out wrong, "what did
        // the client send" is the first question, and it should not need a
        // trace or a call to the operator.
        var payload = GatePrinter.BuildPayload(target);
        PayloadPreviewText.Text = PayloadFormatter.Describe(payload);
    }

    private void OnSendClicked(object sender, RoutedEventArgs e)
    {
        if (QueueGrid.SelectedItem is not PrintTarget target)
        {
            return;
        }

        // Submit runs on the UI thread; the finally clears the wait cursor even when it throws,
        // and then nothing is recorded.
        Mouse.OverrideCursor = Cursors.Wait;
        PrintAttempt attempt;
        try
        {
            attempt = GatePrinter.Submit(target, SelectedTarget);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // Failed attempts are recorded too; until Start supplies a log, nothing is recorded.
        evidence?.Record(attempt);

        ResultText.Text =
            attempt.Detail + Environment.NewLine + Environment.NewLine +
            "Confirm the physical result at the device and write it into the evidence log.";
        // A resource reference rather than a fixed brush, so the colour follows the theme's Ok and
        // Crit entries.
        ResultText.SetResourceReference(TextBlock.ForegroundProperty,
            attempt.Succeeded ? "Ok" : "Crit");
    }

    private void OnSavePayloadClicked(object sender, RoutedEventArgs e)
    {
        var kind = SelectedTarget;
        // Checked before building, since only the three RAW kinds produce bytes.
        if (kind == PrintTargetKind.A4Document)
        {
            ResultText.Text = "The A4 path renders through the driver and has no byte payload to save.";
            return;
        }

        var payload = GatePrinter.BuildPayload(kind);
        var dialog = new SaveFileDialog
        {
            FileName = kind switch
            {
                PrintTargetKind.DotMatrixEscP => "dalvodor-gate-invoice.escp.bin",
                PrintTargetKind.ThermalReceiptEscPos => "dalvodor-gate-dispatch.escpos.bin",
                _ => "dalvodor-gate-label.zpl",
            },
            Filter = "Printer payload|*.bin;*.zpl|All files|*.*",
        };

        // A cancelled dialog writes nothing and leaves the result text unchanged.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            try
            {
                File.WriteAllBytes(dialog.FileName, payload);
                ResultText.Text = $"Wrote {payload.Length:N0} bytes to {dialog.FileName}.";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ResultText.Text = $"The file could not be written: {ex.Message}";
            }
        }
    }
}
