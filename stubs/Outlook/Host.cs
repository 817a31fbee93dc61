// Stand-in for Outlook the program (stubs/Outlook): loads a mailbox JSON file, loads the add-in
// from its DLL as Outlook does from the add-in's registration, and calls it as Outlook does
// (IDTExtensibility2, the ribbon XML and its callbacks, the menu bar's command bar buttons).
// Host is that sequence without a window, for tests; HostWindow (HostWindow.cs) is the window.
//
//   mono Outlook.exe <mailbox.json> [path/to/Zalnenia.dll]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Extensibility;
using NetOffice.OfficeApi;
using NetOffice.OutlookApi;

namespace OutlookStandIn
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("usage: Outlook.exe <mailbox.json> [path/to/Zalnenia.dll]");
                return 2;
            }
            var addinPath = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Zalnenia.dll");
            Host host;
            try
            {
                host = Host.Load(args[0], addinPath);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Outlook (stand-in): cannot start: " + e.Message);
                return 1;
            }

            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.Run(new HostWindow(host));
            // Leftover add-in threads (timers, sockets) must not keep the process alive.
            Environment.Exit(0);
            return 0;
        }
    }

    /// <summary>A button of the add-in's ribbon XML.</summary>
    public class RibbonButton
    {
        public string Id { get; internal set; }
        public string Label { get; internal set; }
        public string GroupId { get; internal set; }
        public string GroupLabel { get; internal set; }
        public string TabLabel { get; internal set; }
        /// <summary>Callback names as written in the XML.</summary>
        public string OnAction { get; internal set; }
        public string GetVisible { get; internal set; }
        public string GetEnabled { get; internal set; }
    }

    /// <summary>The IRibbonControl the host hands to the callbacks.</summary>
    public class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id) { Id = id; }
        public string Id { get; private set; }
    }

    /// <summary>
    /// Outlook's side of the add-in's life, without a window: Connect, StartupComplete (or Start for
    /// both), the ribbon (states by button id, click), the menu (click by caption), Shutdown.
    /// Call it on the thread that runs the message loop the add-in needs (see UiThread); the ribbon
    /// callbacks and menu clicks run on the calling thread.
    /// </summary>
    public class Host
    {
        public const string RibbonId = "Microsoft.Outlook.Explorer";

        readonly RibbonUIObject m_ribbonUI;
        readonly List<RibbonButton> m_buttons = new List<RibbonButton>();
        Array m_custom = new object[0];

        public Host(NetOffice.OutlookApi.Application application, object addin)
        {
            if (application == null) throw new ArgumentNullException("application");
            if (addin == null) throw new ArgumentNullException("addin");
            Application = application;
            Addin = addin;
            m_ribbonUI = new RibbonUIObject(this);
        }

        /// <summary>Loads the mailbox and creates the add-in from its DLL (Connect is not yet called).</summary>
        public static Host Load(string mailboxPath, string addinDllPath)
        {
            return new Host(NetOffice.OutlookApi.Application.Load(mailboxPath), CreateAddin(addinDllPath));
        }

        /// <summary>
        /// Creates the add-in object as Outlook does from its registration: the public class of the DLL
        /// that implements Extensibility.IDTExtensibility2.
        /// </summary>
        static object CreateAddin(string addinDllPath)
        {
            var full = Path.GetFullPath(addinDllPath);
            HandOutThisAssembly();
            var chosen = Assembly.LoadFrom(full).GetExportedTypes().FirstOrDefault(t => t.IsClass && !t.IsAbstract && typeof(IDTExtensibility2).IsAssignableFrom(t));
            if (chosen == null)
                throw new InvalidOperationException(full + " has no public class implementing Extensibility.IDTExtensibility2");
            return Activator.CreateInstance(chosen);
        }

        static int s_resolverAdded;

        /// <summary>The add-in refers to this assembly (the object model): give it this very one, wherever the DLL lies.</summary>
        static void HandOutThisAssembly()
        {
            if (Interlocked.Exchange(ref s_resolverAdded, 1) == 1) return;
            var self = typeof(Host).Assembly;
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
                new AssemblyName(e.Name).Name == self.GetName().Name ? self : null;
        }

        public NetOffice.OutlookApi.Application Application { get; private set; }
        public object Addin { get; private set; }
        public IDTExtensibility2 Extensibility { get { return (IDTExtensibility2)Addin; } }
        public bool Connected { get; private set; }
        public bool ShutDown { get; private set; }

        public IList<RibbonButton> RibbonButtons { get { return m_buttons.AsReadOnly(); } }

        /// <summary>Raised when the add-in calls IRibbonUI.Invalidate, on its thread.</summary>
        public event EventHandler RibbonInvalidated;

        /// <summary>The menu bar the add-in adds its menu to (Explorer.CommandBars.ActiveMenuBar).</summary>
        public CommandBar MenuBar { get { return ((_Application)Application).ActiveExplorer().CommandBars.ActiveMenuBar; } }

        /// <summary>Outlook starting: OnConnection(app, ext_cm_Startup, null, ref custom), then loads the ribbon (GetCustomUI, onLoad).</summary>
        public void Connect()
        {
            if (Connected) return;
            Extensibility.OnConnection(Application, ext_ConnectMode.ext_cm_Startup, null, ref m_custom);
            Connected = true;
            LoadRibbon();
        }

        /// <summary>OnStartupComplete(ref custom).</summary>
        public void StartupComplete()
        {
            Extensibility.OnStartupComplete(ref m_custom);
        }

        /// <summary>Connect and StartupComplete.</summary>
        public void Start()
        {
            Connect();
            StartupComplete();
        }

        /// <summary>Outlook closing: OnBeginShutdown, then OnDisconnection(ext_dm_HostShutdown). Once only.</summary>
        public void Shutdown()
        {
            if (ShutDown || !Connected) return;
            ShutDown = true;
            try { Extensibility.OnBeginShutdown(ref m_custom); }
            finally { Extensibility.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref m_custom); }
        }

        void LoadRibbon()
        {
            m_buttons.Clear();
            var xml = ((IRibbonExtensibility)Addin).GetCustomUI(RibbonId);
            if (string.IsNullOrWhiteSpace(xml)) return;

            var doc = XDocument.Parse(xml);
            foreach (var button in doc.Descendants().Where(e => e.Name.LocalName == "button"))
            {
                var group = button.Ancestors().FirstOrDefault(e => e.Name.LocalName == "group");
                var tab = button.Ancestors().FirstOrDefault(e => e.Name.LocalName == "tab");
                m_buttons.Add(new RibbonButton
                {
                    Id = Attr(button, "id"),
                    Label = Attr(button, "label") ?? "",
                    GroupId = group == null ? null : Attr(group, "id"),
                    GroupLabel = group == null ? null : Attr(group, "label"),
                    TabLabel = tab == null ? null : TabName(Attr(tab, "idMso")),
                    OnAction = Attr(button, "onAction"),
                    GetVisible = Attr(button, "getVisible"),
                    GetEnabled = Attr(button, "getEnabled"),
                });
            }
            var onLoad = Attr(doc.Root, "onLoad");
            if (onLoad != null) Callback(onLoad, m_ribbonUI);
        }

        static string TabName(string idMso)
        {
            return idMso == "TabMail" ? "Home" : idMso;
        }

        static string Attr(XElement e, string name)
        {
            var a = e.Attribute(name);
            return a == null ? null : a.Value;
        }

        public RibbonButton GetRibbonButton(string id)
        {
            var b = m_buttons.FirstOrDefault(x => x.Id == id);
            if (b == null) throw new ArgumentException("The ribbon has no button \"" + id + "\" (it has: " + string.Join(", ", m_buttons.Select(x => x.Id)) + ")");
            return b;
        }

        /// <summary>Asks the add-in now (getVisible callback).</summary>
        public bool IsRibbonButtonVisible(string id)
        {
            var b = GetRibbonButton(id);
            return Convert.ToBoolean(Callback(b.GetVisible, new RibbonControl(b.Id)));
        }

        /// <summary>Asks the add-in now (getEnabled callback).</summary>
        public bool IsRibbonButtonEnabled(string id)
        {
            var b = GetRibbonButton(id);
            return Convert.ToBoolean(Callback(b.GetEnabled, new RibbonControl(b.Id)));
        }

        /// <summary>Clicks a ribbon button: calls its onAction. Throws if it is hidden or disabled, as nobody could click it.</summary>
        public void ClickRibbonButton(string id)
        {
            var b = GetRibbonButton(id);
            if (!IsRibbonButtonVisible(id)) throw new InvalidOperationException("The ribbon button " + id + " is not visible.");
            if (!IsRibbonButtonEnabled(id)) throw new InvalidOperationException("The ribbon button " + id + " is disabled.");
            Callback(b.OnAction, new RibbonControl(b.Id));
        }

        /// <summary>The buttons of the menu bar's popups, in order.</summary>
        public IList<CommandBarButton> MenuItems()
        {
            var result = new List<CommandBarButton>();
            foreach (var popup in MenuBar.Controls.OfType<CommandBarPopup>())
                result.AddRange(popup.Controls.OfType<CommandBarButton>());
            return result;
        }

        /// <summary>Clicks a menu item by caption: raises its ClickEvent. Throws if there is none, or it is hidden or disabled.</summary>
        public void ClickMenuItem(string caption)
        {
            var b = MenuItems().FirstOrDefault(x => x.Caption == caption);
            if (b == null) throw new ArgumentException("The menu has no item \"" + caption + "\" (it has: " + string.Join(", ", MenuItems().Select(x => x.Caption)) + ")");
            var popup = b.Parent as CommandBarPopup;
            if (!b.Visible || (popup != null && !popup.Visible)) throw new InvalidOperationException("The menu item " + caption + " is not visible.");
            if (!b.Enabled) throw new InvalidOperationException("The menu item " + caption + " is disabled.");
            b.Execute();
        }

        /// <summary>Calls a ribbon callback by name on the add-in object, as Office does through IDispatch.</summary>
        object Callback(string name, object argument)
        {
            var methods = Addin.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name == name && m.GetParameters().Length == 1).ToList();
            var method = methods.FirstOrDefault(m => m.GetParameters()[0].ParameterType.IsInstanceOfType(argument));
            if (method == null) throw new MissingMethodException(Addin.GetType().FullName, name);
            return Invoke(method, new[] { argument });
        }

        object Invoke(MethodInfo method, object[] args)
        {
            try { return method.Invoke(Addin, args); }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        class RibbonUIObject : IRibbonUI
        {
            readonly Host m_host;
            public RibbonUIObject(Host host) { m_host = host; }

            public void Invalidate()
            {
                var handler = m_host.RibbonInvalidated;
                if (handler != null) handler(m_host, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// A thread that runs a Windows Forms message loop, for tests that drive the add-in through Host
    /// as Outlook's UI thread would: Invoke waits for the work, BeginInvoke does not (use it for a
    /// click that opens a modal dialog). Dispose ends the loop.
    /// </summary>
    public sealed class UiThread : IDisposable
    {
        readonly Thread m_thread;
        System.Windows.Forms.Control m_marshal;
        System.Windows.Forms.ApplicationContext m_context;
        readonly ManualResetEventSlim m_ready = new ManualResetEventSlim();

        public UiThread()
        {
            m_thread = new Thread(() =>
            {
                m_marshal = new System.Windows.Forms.Control();
                m_marshal.CreateControl();
                var handle = m_marshal.Handle;
                m_context = new System.Windows.Forms.ApplicationContext();
                m_ready.Set();
                System.Windows.Forms.Application.Run(m_context);
            });
            m_thread.Name = "Outlook stand-in UI";
            m_thread.IsBackground = true;
            m_thread.SetApartmentState(ApartmentState.STA);
            m_thread.Start();
            m_ready.Wait();
        }

        /// <summary>Runs action on the UI thread and waits; its exception is rethrown here as it was.</summary>
        public void Invoke(Action action) { Invoke<object>(() => { action(); return null; }); }

        public T Invoke<T>(Func<T> func)
        {
            if (Thread.CurrentThread == m_thread) return func();
            T result = default(T);
            Exception error = null;
            m_marshal.Invoke(new Action(() =>
            {
                try { result = func(); }
                catch (Exception e) { error = e; }
            }));
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        public void BeginInvoke(Action action) { m_marshal.BeginInvoke(action); }

        public void Dispose()
        {
            try { m_marshal.BeginInvoke(new Action(() => { m_context.ExitThread(); })); }
            catch (InvalidOperationException) { }
            m_thread.Join(5000);
        }
    }
}
