/*
 * A named command with a random Id assigned on creation and an optional owner scope.
 */
namespace TermitMc.Core.Models;

public class SshSnippet
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = "";

    public string Command { get; set; } = "";

    /// <summary>
    /// Null — общий сниппет. Иначе сниппет виден только в сессии
    /// этого подключения.
    /// </summary>
    public Guid? OwnerProfileId { get; set; }
}
