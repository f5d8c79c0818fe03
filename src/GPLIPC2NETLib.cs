/*
 * Wraps a COM object for .NET so that calls go one way and a single event comes back the other
 * way. IGplipc declares the methods in vtable order, and GplipcNetClass forwards each call to the
 * COM object. The GplipcNet interface lets callers write new GplipcNet(). When an OnIpc handler
 * subscribes, _IGplipcEvents_EventProvider finds the object's connection point for _IGplipcEvents
 * and advises a fresh _IGplipcEvents_SinkHelper that holds the handler; the COM source then calls
 * the sink through IDispatch. The provider keeps every sink with its cookie, so remove_OnIpc can
 * unadvise the matching sink and release the connection point once none remain.
 */
namespace GPLIPC2NETLib
{
    
    /// <summary>
    /// With no class interface, COM sees this sink only as _IGplipcEvents, which is what the
    /// connection point checks for when it is advised.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FHidden)]
    public sealed class _IGplipcEvents_SinkHelper : _IGplipcEvents
    {

        /// <summary>
        /// The provider assigns this after Advise has returned, so while it is still null any
        /// callback from the source is ignored.
        /// </summary>
        public _IGplipcEvents_OnIpcEventHandler m_OnIpcDelegate;

        /// <summary>
        /// Cookie returned by IConnectionPoint.Advise; remove_OnIpc passes it to Unadvise to detach
        /// exactly this sink and no other.
        /// </summary>
        public int m_dwCookie;

        public void OnIpc()
        {
            // This check covers the window between Advise and the delegate assignment in
            // add_OnIpc.
            if ((this.m_OnIpcDelegate != null))
            {
                this.m_OnIpcDelegate();
            }
        }

        /// <summary>
        /// Internal, so only code in this assembly builds sinks; both fields start empty and are
        /// filled in by add_OnIpc.
        /// </summary>
        internal _IGplipcEvents_SinkHelper()
        {
            this.m_dwCookie = 0;
            this.m_OnIpcDelegate = null;
        }
    }
    
    internal sealed partial class _IGplipcEvents_EventProvider : _IGplipcEvents_Event, System.IDisposable
    {

        /// <summary>
        /// Set once in the constructor; Init queries it again each time the connection point has to
        /// be found after a full release.
        /// </summary>
        private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;

        /// <summary>
        /// Holds one sink per subscription, in subscription order; it is null until the first add
        /// and becomes null again after the last remove.
        /// </summary>
        private System.Collections.ArrayList m_aEventSinkHelpers;

        /// <summary>
        /// Null here also means not connected, which is the flag that makes add_OnIpc call Init.
        /// </summary>
        private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;

        private void Init()
        {
            // The IID comes from the Guid attribute on _IGplipcEvents, so that attribute must
            // match the interface the COM source fires.
            System.Guid tmpIID = typeof(_IGplipcEvents).GUID;
            this.m_ConnectionPointContainer.FindConnectionPoint(ref tmpIID, out this.m_ConnectionPoint);
            // A new list is made on every reconnect; this works because remove_OnIpc discards the
            // old list together with the connection point.
            this.m_aEventSinkHelpers = new System.Collections.ArrayList();
        }

        public void add_OnIpc(_IGplipcEvents_OnIpcEventHandler handler)
        {
            // Locking on this instance serializes add and remove, so the list, the cookies and the
            // null-based reconnect check stay consistent.
            System.Threading.Monitor.Enter(this);
            try
            {
                if ((this.m_ConnectionPoint == null))
                {
                    this.Init();
                }
                // Each subscription gets its own sink and cookie. Adding the same handler twice
                // gives two callbacks per event and needs two removals.
                _IGplipcEvents_SinkHelper sinkHelper = new _IGplipcEvents_SinkHelper();
                int cookie = 0;
                // If Advise throws, the sink is never stored and the finally block still releases
                // the lock.
                this.m_ConnectionPoint.Advise(sinkHelper, out cookie);
                sinkHelper.m_dwCookie = cookie;
                sinkHelper.m_OnIpcDelegate = handler;
                this.m_aEventSinkHelpers.Add(sinkHelper);
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }

        public void remove_OnIpc(_IGplipcEvents_OnIpcEventHandler handler)
        {
            System.Threading.Monitor.Enter(this);
            try
            {
                // Removing before any add, or after the last sink is gone, finds no list and does
                // nothing.
                if ((this.m_aEventSinkHelpers != null))
                {
                    // cnt is the count before removal, so cnt == 1 below means the list is now
                    // empty. Example: with two sinks, the first removal sees cnt 2 and keeps the
                    // connection point; the second sees cnt 1 and releases everything.
                    int cnt = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; (i < cnt); i = (i + 1))
                    {
                        _IGplipcEvents_SinkHelper sinkHelper = ((_IGplipcEvents_SinkHelper)(this.m_aEventSinkHelpers[i]));
                        // Delegate Equals compares the target and the method, so a new but
                        // equivalent delegate also matches. Only the first match is removed.
                        if (sinkHelper.m_OnIpcDelegate != null
                                    && sinkHelper.m_OnIpcDelegate.Equals(handler)) 
                        {
                            // The loop breaks right after this removal, so changing the list
                            // during the loop cannot skip or misread entries.
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                            if ((cnt == 1))
                            {
                                // Releasing the connection point and nulling both fields puts the
                                // provider back in its starting state, so the next add calls Init
                                // again.
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Casting queries the COM object for IConnectionPointContainer; an object without
        /// connection points fails here with InvalidCastException.
        /// </summary>
        public _IGplipcEvents_EventProvider(object obj)
        {
            this.m_ConnectionPointContainer = ((System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)(obj));
        }

        public void Dispose()
        {
            this.Finalize();
            System.GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// ComImport with extern members makes the runtime forward every call to the COM object created
    /// for this class GUID. ComSourceInterfaces names _IGplipcEvents as the event source, so OnIpc
    /// subscriptions go through the event provider.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FCanCreate)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComSourceInterfacesAttribute("GPLIPC2NETLib._IGplipcEvents\0\0")]
    [System.Runtime.InteropServices.Guid("B55E4240-36E5-451E-A7DE-6189854ADDF3")]
    public class GplipcNetClass : IGplipc, GplipcNet, _IGplipcEvents_Event
    {

        /// <summary>
        /// These InternalCall methods have no managed body; each call goes to the matching COM
        /// method, and a failing HRESULT surfaces as an exception.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void SetName([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Nome);

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern string GetName();

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void Send([System.Runtime.InteropServices.In()] short attesa, [System.Runtime.InteropServices.In()] int lDato);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void Wait([System.Runtime.InteropServices.Out()] out int lpDato);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern int Test([System.Runtime.InteropServices.Out()] out int lpDato);

        /// <summary>
        /// Only the address of one short crosses the boundary. Neither this signature nor WaitData
        /// or TestData limits how many values the native side reads from or writes to that address.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void SendData([System.Runtime.InteropServices.In()] short attesa, [System.Runtime.InteropServices.In()] ref System.Int16 dati, [System.Runtime.InteropServices.In()] int dimensione);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void WaitData([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.Out()] ref System.Int16 dati, [System.Runtime.InteropServices.In()] int dimensione);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern int TestData([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.Out()] ref System.Int16 dati, [System.Runtime.InteropServices.In()] int dimensione);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void Check();

        /// <summary>
        /// Declared extern: the runtime handles adding and removing handlers through the provider
        /// that the ComEventInterface attribute on _IGplipcEvents_Event names.
        /// </summary>
        public virtual extern event _IGplipcEvents_OnIpcEventHandler OnIpc;
    }

    /// <summary>
    /// This is the interface callers create with new GplipcNet(). The compiler turns that into a
    /// new GplipcNetClass through the CoClass attribute.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("0A98CDB1-3229-11D4-BABD-0050044F3B88")]
    [System.Runtime.InteropServices.CoClassAttribute(typeof(GplipcNetClass))]
    public interface GplipcNet : IGplipc, _IGplipcEvents_Event
    {
    }

    /// <summary>
    /// This interface has the same GUID as GplipcNet, so both resolve to one COM interface. Because
    /// it is IUnknown-based, its methods are called by vtable slot, so their order here must match
    /// the COM definition; inserting or reordering methods makes calls reach the wrong native
    /// function.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("0A98CDB1-3229-11D4-BABD-0050044F3B88")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGplipc
    {

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void SetName([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Nome);

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        string GetName();

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void Send([System.Runtime.InteropServices.In()] short attesa, [System.Runtime.InteropServices.In()] int lDato);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void Wait([System.Runtime.InteropServices.Out()] out int lpDato);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        int Test([System.Runtime.InteropServices.Out()] out int lpDato);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void SendData([System.Runtime.InteropServices.In()] short attesa, [System.Runtime.InteropServices.In()] ref System.Int16 dati, [System.Runtime.InteropServices.In()] int dimensione);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void WaitData([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.Out()] ref System.Int16 dati, [System.Runtime.InteropServices.In()] int dimensione);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        int TestData([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.Out()] ref System.Int16 dati, [System.Runtime.InteropServices.In()] int dimensione);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void Check();
    }

    /// <summary>
    /// The source interface is dispatch-based, so the COM object raises events through
    /// IDispatch::Invoke with a dispatch ID rather than through a vtable slot.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable)]
    [System.Runtime.InteropServices.GuidAttribute("0A98CDB3-3229-11D4-BABD-0050044F3B88")]
    public interface _IGplipcEvents
    {

        /// <summary>
        /// The source calls OnIpc by dispatch ID 1; changing this ID stops the sink from receiving
        /// the event.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1) ]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.InternalCall) ]
        void OnIpc();
    }
    
    /// <summary>
    /// Not visible to COM; it exists only on the .NET side to carry subscribers, and its lack of
    /// parameters means an OnIpc event carries no data.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public delegate void _IGplipcEvents_OnIpcEventHandler();

    /// <summary>
    /// The runtime finds the event provider to create for a COM object through the
    /// ComEventInterface attribute, and subscribes OnIpc handlers through it.
    /// </summary>
    [System.Runtime.InteropServices.ComEventInterfaceAttribute(typeof(_IGplipcEvents), typeof(_IGplipcEvents_EventProvider))]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FHidden)]
    [System.Runtime.InteropServices.ComVisible(false)]
    public interface _IGplipcEvents_Event
    {

        /// <summary>
        /// Adding a handler ends in _IGplipcEvents_EventProvider.add_OnIpc, which connects to the
        /// COM source only when the first subscription arrives.
        /// </summary>
        event _IGplipcEvents_OnIpcEventHandler OnIpc;
    }
}
