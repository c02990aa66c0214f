// Stand-in for LSPDFR's plug-in base class.
namespace LSPD_First_Response.Mod.API
{
    public abstract class Plugin
    {
        public abstract void Initialize();

        public virtual void InitializeAgain() { }

        public abstract void Finally();
    }
}
