/*
 * Registers the extension as a Visual Studio package that loads in the background whether or not a
 * solution is open, and wires everything up once the shell initializes it. Initialization moves to
 * the UI thread and builds one CoreController from the SQL editor wrapper, the repository factory,
 * the registered servers and a UI factory. It then attaches that controller to a pipe listener for
 * launcher commands and registers the menu commands. A registry value is written on a short delay
 * rather than during start-up.
 */
using System;
using System.IO;
using System.IO.Pipes;
using DalbeTra.Data;
using DalbeTra.ExternalTools;
using DalbeTra.Ipc;
using DalbeTra.Model;
using DalbeTra.Ssms;
using DalbeTra.Ui;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using DalbeTra.Utilities;
using System.Diagnostics;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;

namespace DalbeTra
{
    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell.
    /// This package uses the helper classes defined inside the Managed Package Framework (MPF)
    /// to do it: it derives from the Package class that provides the implementation of the
    /// IVsPackage interface and uses the registration attributes defined in the framework to
    /// register itself and its components with the shell. These attributes tell the pkgdef creation
    /// utility what data to put into .pkgdef file.
    /// </para>
    /// <para>
    /// To get loaded into VS, the package must be referred by &lt;Asset Type="Microsoft.VisualStudio.VsPackage" ...&gt; in .vsixmanifest file.
    /// </para>
    /// </remarks>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [InstalledProductRegistration("#110", "#112", "1.0", IconResourceID = 400)]
    [Guid(Assistant.PackageGuidString)]
    [ProvideAutoLoad(
        UIContextGuids80.SolutionExists, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideAutoLoad(
        UIContextGuids80.NoSolution, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideToolWindow(typeof(AssistantWindow))]
    public sealed class Assistant : AsyncPackage
    {
        /// <summary>
        /// Assistant GUID string.
        /// </summary>
        public const string PackageGuidString = "34394795-ac1c-48a3-9210-25ceb255486e";

        public SynchronizationContext SynchronizationContext { get; set; }

        internal ICoreController CoreController { get; private set; }

        #region Package Members

        /// <summary>
        /// Initialization of the package; this method is called right after the package is sited, so this is the place
        /// where you can put all the initialization code that rely on services provided by VisualStudio.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token to monitor for initialization cancellation, which can occur when VS is shutting down.</param>
        /// <param name="progress">A provider for progress updates.</param>
        /// <returns>A task representing the async work of package initialization, or an already completed task if there is none. Do not return null from this method.</returns>
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // When initialized asynchronously, the current thread may be a background thread at this point.
            // Do any initialization that requires the UI thread after switching to the UI thread.
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            // Both calls run on the UI thread after the switch above. InitializePackage relies on
            // that because the SQL editor captures the current synchronization context when it is
            // built.
            this.Initialize();
            InitializePackage();
        }

        private void InitializePackage()
        {
            // Deferred through a DispatcherTimer on the UI thread, so the registry write runs
            // about two seconds after initialization instead of during it. The returned timer is
            // not kept.
            DispatcherUtil.DispatchWithDelay(TimeSpan.FromSeconds(2), InitRegistryKey);
            // Created before the IPC listener and the commands, so CoreController is already set
            // when any of them is initialized.
            CoreController = CreateCoreController();
            InitIpc(CoreController);
            OpenObjectInNewTabCommand.Initialize(this);
            OpenObjectFromTextboxCommand.Initialize(this);
            OpenAssistantCommand.Initialize(this);
            OpenObjectInBrowserCommand.Initialize(this);
            OpenObjectInCurrentTabCommand.Initialize(this);
            AssistantWindowCommand.Initialize(this);
        }

        private ICoreController CreateCoreController()
        {
            // SynchronizationContext.Current resolves to the static member of the type, not the
            // package property of the same name. It is read on the UI thread, so the editor
            // receives the UI context.
            var sqlEditor = new SqlEditor(SynchronizationContext.Current, this);
            var sqlRepositoryFactory = new SqlRepositoryFactoryImpl();
            var registeredServers = new RegisteredServers();
            var settings = new Settings();
            var uiFactory = new UiFactory(this, settings);

            return new CoreController(sqlEditor, sqlRepositoryFactory, registeredServers, uiFactory);
        }

        /// <summary>
        /// Compiled only in DEBUG builds; calls to it are dropped otherwise. Creates an output pane
        /// keyed by the package GUID and hands it to DebugOutput.
        /// </summary>
        [Conditional("DEBUG")]
        private void InitOutput()
        {
            var outs = (IVsOutputWindow)GetService(typeof(SVsOutputWindow));
            var paneGuid = new Guid(PackageGuidString);
            outs.CreatePane(ref paneGuid, "Assistant", 1, 0);
            outs.GetPane(ref paneGuid, out var pane);
            DebugOutput.OutputPane = pane;
        }

        /// <summary>
        /// Writes under the per-user package registry root, in a subkey named after this package's
        /// braced GUID. CreateSubKey also opens an existing key, so repeated runs just overwrite
        /// the value.
        /// </summary>
        private void InitRegistryKey()
        {
            // Add a registry key to disable assembly preloading.
            using (var assemblyPreloadKey = UserRegistryRoot.CreateSubKey("Packages\\{" + PackageGuidString + "}"))
                assemblyPreloadKey.SetValue("SkipLoading", 1);
        }

        private void InitIpc(ICoreController coreController)
        {
            var pipeMaster = PipeListener.Create();

            // Create may return null. In that case no launcher commands are received, but
            // initialization continues and the menu commands are still registered.
            if (pipeMaster != null)
            {
                var cmdRouter = new LauncherCommandRouter(coreController);
                pipeMaster.CommandReceived += cmdRouter.OnCommandReceived;
                // The handler is attached first, so commands arriving once listening begins
                // already reach the router.
                pipeMaster.StartListening();
            }
        }

        #endregion Package Members
    }
}
