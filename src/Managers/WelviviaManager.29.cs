using Unibase.Platform.Managers;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
    }
}
