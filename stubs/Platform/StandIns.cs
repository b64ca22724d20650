// Stand-in for the host platform: registers the stand-in's own managers in the container.
using Unibase.Dependency;

namespace Unibase.Platform.Host
{
    public static class StandIns
    {
        public static void Register(UnibaseContainer c)
        {
            c.RegisterType<Unibase.Platform.Forms.Managers.IFormManager, Unibase.Platform.Forms.Managers.FormManager>();
        }
    }
}
