using Ninject;
using Ninject.Modules;

using System;

namespace Plugin.AutoClosing.App.DependencyInjection.Modules
{
    public class NinjectController : IDisposable
    {
        public IKernel Kernel { get; private set; }
        private readonly NinjectModule Module;
        #region Init
        public NinjectController(NinjectModule module)
        {
            Module = module;
            ResetModule();
        }
        #endregion

        public void ResetModule()
        {
            // Replaces Kernel, disposing the old one, with a new kernel built from the stored module.
            Kernel?.Dispose();
            Kernel = new StandardKernel(new INinjectModule[] { Module });
        }

        /// <summary>
        /// Only Kernel changes, not Module. A later ResetModule goes back to the constructor's
        /// module, and Dispose disposes that one with the current kernel.
        /// </summary>
        public void SetModule(NinjectModule ninjectModule)
        {
            Kernel?.Dispose();
            Kernel = new StandardKernel(new INinjectModule[] { ninjectModule });
        }

        #region IDispose
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The current kernel and the stored module are disposed, only when called from Dispose,
        /// not from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Kernel?.Dispose();
                Module?.Dispose();
            }
        }

        ~NinjectController()
        {
            Dispose(false);
        }
        #endregion
    }
}
