namespace Dalvodor.Windows.ClientGate.Domain.Home;
