/*
 * Minimal contract every registered flag meets: it exposes a name.
 */
namespace Obrotro.ContentCollaboration.Libraries.FluentFlags
{
    public interface IFlag
    {
        string Name { get; }
    }
}
