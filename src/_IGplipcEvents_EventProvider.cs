namespace GPLIPC2NETLib
{

    internal sealed partial class _IGplipcEvents_EventProvider
    {

        event _IGplipcEvents_OnIpcEventHandler _IGplipcEvents_Event.OnIpc
        {
            add
            {
                this.add_OnIpc(value);
            }
            remove
            {
                this.remove_OnIpc(value);
            }
        }

        /// <summary>
        /// Dispose calls this. Every sink still advised is unadvised and the connection point is
        /// released, so the provider is left as it was before its first subscription.
        /// </summary>
        public void Finalize()
        {
            System.Threading.Monitor.Enter(this);
            try
            {
                if ((this.m_ConnectionPoint != null))
                {
                    int cnt = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; (i < cnt); i = (i + 1))
                    {
                        _IGplipcEvents_SinkHelper sinkHelper = ((_IGplipcEvents_SinkHelper)(this.m_aEventSinkHelpers[i]));
                        this.m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_ConnectionPoint);
                    this.m_ConnectionPoint = null;
                    this.m_aEventSinkHelpers = null;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }
    }
}
