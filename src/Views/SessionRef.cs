using TermitMc.Core.Ssh;


namespace TermitMc.Views;

/// <summary>Ссылка на открытую вкладку терминала: заголовок + само SSH-подключение.</summary>
public sealed record SessionRef(string Title, SshTerminalSession Session, Guid? ProfileId = null);
