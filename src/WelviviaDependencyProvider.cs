/*
 * Maps IWelviviaManager to WelviviaManager in the Unibase container; the marketplace action
 * provider resolves this interface.
 */
using Unibase.Dependency;
using Welvivia.Managers;

namespace Welvivia
{
    class WelviviaDependencyProvider : IDependencyProvider
    {
        public void BuildContainer(IUnibaseContainer container)
        {
            // Each IWelviviaManager resolve yields a WelviviaManager.
            container.RegisterType<IWelviviaManager, WelviviaManager>();
        }
    }
}
