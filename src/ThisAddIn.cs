/*
 * Keeps the Application handed in by its constructor; Startup then registers this instance in
 * Globals, loads the workflow configuration and builds the Stoa, which the Stoa property exposes.
 */
using System.Resources;
using Microsoft.Office.Interop.Outlook;

namespace TalneNix
{
    /// <summary>
    /// The add-in's start: Outlook hands it its Application and calls Startup once.
    /// </summary>
    public class ThisAddIn
    {
        private Application _Application;
        private Stoa _Stoa;

        public ThisAddIn(Application application)
        {
            _Application = application;
        }

        internal static ResourceManager ResourceManager { get { return Properties.Resources.ResourceManager; } }

        public Application Application { get { return _Application; } }

        /// <summary>
        /// Null until Startup has run.
        /// </summary>
        internal Stoa Stoa { get { return _Stoa; } }

        public void Startup()
        {
            // Registered before the configuration loads and the services are built.
            Globals.ThisAddIn = this;
            ConfigWorkflow.Load();
            Reporting reporting = new Reporting();
            // The Reporting created here also goes to the Stoa, so both share one instance.
            RequestManager manager = new RequestManager(null, reporting);
            _Stoa = new Stoa(reporting, new Api(new RequestStateFactory()), new ApiActionFactory(), manager);
        }
    }

    internal static class Globals
    {
        internal static ThisAddIn ThisAddIn { get; set; }
    }
}
