using System.Windows.Input;

namespace Dalvodor.Windows.ClientGate.Shell;

/// <summary>
/// The smallest <see cref="ICommand"/>: runs one delegate and is
/// always executable.
/// </summary>
internal sealed class RelayCommand : ICommand
{
    private readonly Action execute;

    public RelayCommand(Action execute)
    {
        this.execute = execute
            ?? throw new ArgumentNullException(nameof(execute));
    }

    /// <summary>
    /// CanExecute is always true, so this event only joins WPF's global requery; nothing here
    /// raises it.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => execute();
}
