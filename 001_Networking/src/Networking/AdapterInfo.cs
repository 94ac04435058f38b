using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections;
using System.ComponentModel;
using System.Management;
using TELTANEX.VALRIBEX.Networking;

/// <remarks>
/// This class is a somewhat complex wrapper to the GetAdapterInfo and associated calls.
/// It's broken into a couple of classes.
/// 
/// The AdapterInfo class gets info on the network adapters on the box.
/// 
/// See the Tester class for sample code that uses this class.
/// </remarks>
public class AdapterInfo
{
	/// <summary>
	/// Network adapter list
	/// </summary>
	public static System.Collections.ArrayList Adapters = null;

	/// <summary>
	/// The object to use for L2/L3 adapter change events
	/// </summary>
	public static System.ComponentModel.ISynchronizeInvoke _Synchronizer = null;

	public delegate void AdapterListChangedHandler();

	public static event AdapterListChangedHandler AdapterListChanged;

	// External (C++) functions
    [DllImport("iphlpapi", CharSet = CharSet.Auto)]
	public static extern int GetAdaptersInfo(IntPtr p, ref int cb);

    [DllImport("iphlpapi", CharSet = CharSet.Auto)]
    public static extern uint NotifyAddrChange(ref uint addrChangeHandle, ref System.Threading.NativeOverlapped overlapped);

    [DllImport("iphlpapi")]
    private static extern bool CancelIPChangeNotify(ref System.Threading.NativeOverlapped overlapped);

    [DllImport("kernel32", CharSet = CharSet.Auto)]
	public static extern IntPtr LocalAlloc(int flags, int cb);

    [DllImport("kernel32", CharSet = CharSet.Auto)]
	public static extern IntPtr LocalFree(IntPtr p);

	/// <summary>
    /// Gets a llist of adapters on the box. To see the list:
    /// 
    /// foreach (IP_ADAPTER_INFO a in AdapterInfo.Adapters)
    ///	{
    /// 	// do stuff here
    ///	}
	/// </summary>
    public static void GetAdapters()
    {
        Adapters = new ArrayList();

        int mem = 0;
        // With no buffer, the call only writes the required byte count into mem, so its return
        // value is ignored and overwritten below.
        int r = GetAdaptersInfo(IntPtr.Zero, ref mem);
        // Flag 0x0040 is LMEM_ZEROINIT, so the buffer starts zeroed.
        IntPtr ptr = LocalAlloc(0x0040, mem);

        r = GetAdaptersInfo(ptr, ref mem);
        // Zero is success; on any other result Adapters stays empty rather than null.
        if (r == 0)
        {
            for (IP_ADAPTER_INFO a = new IP_ADAPTER_INFO(ptr, 0); a != null; a = a.Next)
                Adapters.Add(a);
        }

        // Freed on both the success and failure paths.
        LocalFree(ptr);
    }

    public static Thread AdapterListChangedThread;

    public static void StartAdapterListChangedThread()
    {
        AdapterListChangedThread = new Thread(new ThreadStart(fnAdapterListChanged));
        AdapterListChangedThread.Start();
    }

    public static void StopAdapterListChangedThread()
    {
        // Interrupt wakes the thread from WaitOne or Sleep, and Join waits for it to exit. The
        // thread must have been started first.
        AdapterListChangedThread.Interrupt();
        AdapterListChangedThread.Join();
    }

    public static void fnAdapterListChanged()
    {
        try
        {
            while(true)
            {
                uint dummy = 0;
                // A fresh event and overlapped are made on every pass because each notification
                // request is used once.
                AutoResetEvent waitAddr = new AutoResetEvent(false);
                NativeOverlapped ManualResetEvent = new NativeOverlapped();
                ManualResetEvent.EventHandle = waitAddr.SafeWaitHandle.DangerousGetHandle();

                uint retval = NotifyAddrChange(ref dummy, ref ManualResetEvent);

                switch (retval)
                {
                    case 0:
                    // 997 is ERROR_IO_PENDING, the normal reply when a NativeOverlapped is passed:
                    // the request is queued and the event is signalled later.
                    case 997:
                        break;

                    default:
                        TELTANEX.VALRIBEX.TeltaNexEventLog.RenriRa.Log(0, TELTANEX.VALRIBEX.TeltaNexEventLog.logType.DEBUG, TELTANEX.VALRIBEX.TeltaNexEventLog.logCategory.All, TELTANEX.VALRIBEX.TeltaNexEventLog.logPriority.High, DateTime.Now, "fnAdapterListChanged", "NotifyAddrChange()=" + retval);
                        // Any other code ends the listener thread for good after logging it.
                        return; // stop listening if NotifyAddrChange in unhappy
                }

                try
                {
                    waitAddr.WaitOne();
                }
                catch (ThreadInterruptedException)
                {
                    // Cancels the queued request tied to this overlapped before the interrupt ends
                    // the thread.
                    CancelIPChangeNotify(ref ManualResetEvent);
                    throw;
                }
                // An interrupt here reaches the outer catch directly; the request has already
                // completed, so nothing is cancelled.
                Thread.Sleep(5000);    // give the network some time to catch up.

                if (AdapterListChanged != null)
                {
                    if (_Synchronizer != null)
                    {
                        foreach (Delegate d in AdapterListChanged.GetInvocationList())
                        {
                            AdapterListChangedHandler cb;
                            cb = (AdapterListChangedHandler)d;

                            // Each handler is invoked separately on the synchronizer's thread, and
                            // this thread blocks until it returns.
                            _Synchronizer.Invoke(cb, null);
                        }
                    }
                    else
                    {
                        // With no synchronizer, handlers run on this listener thread.
                        AdapterListChanged();
                    }
                }
            }
        }
        catch (ThreadInterruptedException)
        {
        }
        catch (Exception ex)
        {
            // Any other exception is logged and the listener stops.
            TELTANEX.VALRIBEX.TeltaNexEventLog.RenriRa.Log(0, TELTANEX.VALRIBEX.TeltaNexEventLog.logType.DEBUG, TELTANEX.VALRIBEX.TeltaNexEventLog.logCategory.All, TELTANEX.VALRIBEX.TeltaNexEventLog.logPriority.High, DateTime.Now, "fnAdapterListChanged", ex.Message);
        }
    }
}


/// <summary>
/// Test harness to use the AdapterInfo class. For a real application, you would hookup to the listbox as shown.
/// </summary>
public class Tester
{
    public static void TestConsole()
    {
        // print to console
        System.Console.WriteLine("------- Adapters -------"); System.Console.WriteLine("");
        // GetAdapters must run first; until then Adapters is null.
        foreach (IP_ADAPTER_INFO a in AdapterInfo.Adapters)
        {
            System.Console.WriteLine("Description  . . . : " + a.Description);
            System.Console.WriteLine("Physical Address . : " + MacAddress.FormatMacAddress(a.Address, '-'));
            System.Console.WriteLine("IP Address . . . . : " + a.IpAddressList.IpAddress.String);
            System.Console.WriteLine("SubnetMask . . . . : " + a.IpAddressList.IpMask.String);
            System.Console.WriteLine("Default Gateway  . : " + a.GatewayList.IpAddress.String);
            System.Console.WriteLine("");
        }
    }

    public static void TestListbox(System.Windows.Forms.ListBox listBox)
    {
        // add to a ListBox
        listBox.Items.Add("------- Adapters -------");
        listBox.Items.Add("");
        foreach (IP_ADAPTER_INFO a in AdapterInfo.Adapters)
        {
            listBox.Items.Add("Description  . . . : " + a.Description);
            listBox.Items.Add("Physical Address . : " + MacAddress.FormatMacAddress(a.Address, '-'));
            listBox.Items.Add("IP Address . . . . : " + a.IpAddressList.IpAddress.String);
            listBox.Items.Add("SubnetMask . . . . : " + a.IpAddressList.IpMask.String);
            listBox.Items.Add("Default Gateway  . : " + a.GatewayList.IpAddress.String);
            listBox.Items.Add("");
        }
    }

    public static void Main()
    {
        AdapterInfo.GetAdapters();
        TestConsole();
    }
}
