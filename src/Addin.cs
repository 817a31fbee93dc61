using System;
using Extensibility;
using Zalnenia.Controllers;
using Zalnenia.Views;

namespace Zalnenia
{
    /// <summary>
    /// The class Outlook loads and calls. It is also the ribbon object: Outlook asks the add-in
    /// for the ribbon XML and calls the callbacks named in it on this object, which Ribbon
    /// provides.
    /// </summary>
    public class Addin : Ribbon, IDTExtensibility2
    {
        private Menu m_menu = null;
        private MainController m_mainController = null;

        public NetOffice.OutlookApi.Application OutlookApplication { get; private set; }

        public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            this.OutlookApplication = (NetOffice.OutlookApi.Application)Application;
        }

        /// <summary>
        /// Outlook's UI is ready here, so the menu and the controller are made now.
        /// </summary>
        public void OnStartupComplete(ref Array custom)
        {
            m_menu = new Menu(this.OutlookApplication);
            m_menu.CreateMenu();
            m_mainController = new MainController(this, this, m_menu);
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
        }

        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            Log.debug("Addin::OnDisconnection: " + RemoveMode, false);
            if (m_menu != null)
            {
                m_menu.RemoveMenu();
            }
            if (m_mainController != null)
            {
                m_mainController.Stop();
            }
        }
    }
}
