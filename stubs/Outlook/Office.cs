// Stand-in for Microsoft Office's shared object model as NetOffice wraps it (NetOffice.OfficeApi:
// command bars and the ribbon interfaces), for the COM add-in interface Extensibility.IDTExtensibility2,
// and for NetOffice's COMObject base. Part of the stand-in Outlook (stubs/Outlook); plain and in memory.
using System;
using System.Collections;
using System.Collections.Generic;

namespace NetOffice
{
    /// <summary>Base of every stand-in object; Dispose releases nothing (there is no COM proxy).</summary>
    public class COMObject : IDisposable
    {
        public void Dispose() { }
    }
}

namespace Extensibility
{
    public enum ext_ConnectMode
    {
        ext_cm_Startup = 1,
    }

    public enum ext_DisconnectMode
    {
        ext_dm_HostShutdown = 0,
    }

    public interface IDTExtensibility2
    {
        void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
        void OnStartupComplete(ref Array custom);
        void OnBeginShutdown(ref Array custom);
    }
}

namespace NetOffice.OfficeApi.Enums
{
    public enum MsoControlType
    {
        msoControlButton = 1,
        msoControlPopup = 10,
    }

    public enum MsoButtonStyle
    {
        msoButtonIconAndCaption = 3,
    }
}

namespace NetOffice.OfficeApi
{
    using NetOffice.OfficeApi.Enums;

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
        void Invalidate();
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }

    public delegate void CommandBarButton_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

    /// <summary>The command bars of an Explorer. Only the menu bar exists here.</summary>
    public class CommandBars : COMObject
    {
        readonly CommandBar m_menuBar = new CommandBar();

        public CommandBar ActiveMenuBar { get { return m_menuBar; } }
    }

    /// <summary>
    /// A command bar. <see cref="Changed"/> is raised (on the thread that made the change) whenever
    /// a control anywhere below it is added, deleted or changes a property, so a host can repaint.
    /// </summary>
    public class CommandBar : COMObject
    {
        internal readonly object SyncRoot = new object();
        int m_nextId = 1;

        public CommandBar()
        {
            Controls = new CommandBarControls(this, this);
        }

        public CommandBarControls Controls { get; private set; }

        /// <summary>Raised after any change below this bar, from the thread that made it.</summary>
        public event EventHandler Changed;

        internal int NextId() { lock (SyncRoot) return m_nextId++; }

        internal void RaiseChanged()
        {
            var handler = Changed;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// The first control (searching the whole tree, depth first) that matches every given
        /// criterion: type and tag (the id is not looked at; callers pass null); a null criterion
        /// matches anything. Null if none.
        /// </summary>
        public CommandBarControl FindControl(object Type = null, object Id = null, object Tag = null)
        {
            foreach (var control in Controls.AllDescendants())
            {
                if (Type != null && control.Type != (MsoControlType)Convert.ToInt32(Type)) continue;
                if (Tag != null && !string.Equals(control.Tag, Convert.ToString(Tag), StringComparison.Ordinal)) continue;
                return control;
            }
            return null;
        }
    }

    public class CommandBarControls : COMObject, IEnumerable<CommandBarControl>
    {
        readonly CommandBar m_bar;
        readonly object m_parent;
        readonly List<CommandBarControl> m_list = new List<CommandBarControl>();

        internal CommandBarControls(CommandBar bar, object parent)
        {
            m_bar = bar;
            m_parent = parent;
        }

        /// <summary>Adds a CommandBarPopup (msoControlPopup) or a CommandBarButton (any other type).</summary>
        public CommandBarControl Add(MsoControlType Type)
        {
            CommandBarControl control;
            if (Type == MsoControlType.msoControlPopup)
                control = new CommandBarPopup(m_bar, this, m_parent);
            else
                control = new CommandBarButton(m_bar, this, m_parent, Type);
            lock (m_bar.SyncRoot) m_list.Add(control);
            m_bar.RaiseChanged();
            return control;
        }

        internal void Remove(CommandBarControl control)
        {
            lock (m_bar.SyncRoot) m_list.Remove(control);
        }

        /// <summary>A snapshot of the controls, safe to walk while another thread changes them.</summary>
        public IEnumerator<CommandBarControl> GetEnumerator()
        {
            List<CommandBarControl> copy;
            lock (m_bar.SyncRoot) copy = new List<CommandBarControl>(m_list);
            return copy.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        internal IEnumerable<CommandBarControl> AllDescendants()
        {
            foreach (var control in this)
            {
                yield return control;
                var popup = control as CommandBarPopup;
                if (popup != null)
                    foreach (var inner in popup.Controls.AllDescendants()) yield return inner;
            }
        }
    }

    public class CommandBarControl : COMObject
    {
        readonly CommandBar m_bar;
        readonly CommandBarControls m_owner;
        string m_caption = "", m_tag = "";
        bool m_visible = true, m_enabled = true;

        internal CommandBarControl(CommandBar bar, CommandBarControls owner, object parent, MsoControlType type)
        {
            m_bar = bar;
            m_owner = owner;
            Parent = parent;
            Type = type;
            Id = bar.NextId();
        }

        public int Id { get; private set; }
        public MsoControlType Type { get; private set; }
        public object Parent { get; private set; }
        public bool IsDeleted { get; private set; }

        public string Caption { get { return m_caption; } set { Set(ref m_caption, value ?? ""); } }
        public string Tag { get { return m_tag; } set { Set(ref m_tag, value ?? ""); } }
        public bool Visible { get { return m_visible; } set { Set(ref m_visible, value); } }
        public bool Enabled { get { return m_enabled; } set { Set(ref m_enabled, value); } }

        protected void Set<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            m_bar.RaiseChanged();
        }

        /// <summary>Removes the control (and, for a popup, everything in it) from its bar.</summary>
        public void Delete()
        {
            if (IsDeleted) return;
            IsDeleted = true;
            m_owner.Remove(this);
            m_bar.RaiseChanged();
        }
    }

    public class CommandBarPopup : CommandBarControl
    {
        internal CommandBarPopup(CommandBar bar, CommandBarControls owner, object parent)
            : base(bar, owner, parent, MsoControlType.msoControlPopup)
        {
            Controls = new CommandBarControls(bar, this);
        }

        public CommandBarControls Controls { get; private set; }
    }

    public class CommandBarButton : CommandBarControl
    {
        internal CommandBarButton(CommandBar bar, CommandBarControls owner, object parent, MsoControlType type)
            : base(bar, owner, parent, type)
        {
        }

        public MsoButtonStyle Style { get; set; }

        public event CommandBarButton_ClickEventHandler ClickEvent;

        /// <summary>What a click does: raises ClickEvent on the calling thread.</summary>
        public void Execute()
        {
            var handler = ClickEvent;
            bool cancelDefault = false;
            if (handler != null) handler(this, ref cancelDefault);
        }
    }
}
