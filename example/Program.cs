using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace GPLIPC2NETLib.Example
{

    /// <summary>
    /// Sends each number over the named channel, and the receiver's OnIpc handler takes and prints
    /// it; then sends them all as one buffer and prints what comes back.
    /// </summary>
    internal static class Program
    {

        private static int Main(string[] args)
        {
            if ((args.Length < 2))
            {
                Console.WriteLine("usage: GPLIPC2NETLib.Example CHANNEL NUMBER...");
                return 1;
            }
            short[] numbers = args.Skip(1).Select(short.Parse).ToArray();
            GplipcNetClass receiver = new GplipcNetClass();
            GplipcNetClass sender = new GplipcNetClass();
            receiver.SetName(args[0]);
            sender.SetName(args[0]);

            // .NET on Windows creates the event provider named by the ComEventInterface attribute;
            // Mono doesn't, so this is done here.
            Type provider = typeof(_IGplipcEvents_Event).GetCustomAttribute<ComEventInterfaceAttribute>().EventProvider;
            _IGplipcEvents_Event events = ((_IGplipcEvents_Event)(Activator.CreateInstance(provider, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { receiver }, null)));
            _IGplipcEvents_OnIpcEventHandler handler = () =>
            {
                int value;
                if ((receiver.Test(out value) == 1))
                {
                    Console.WriteLine("OnIpc: " + value);
                }
            };
            events.OnIpc += handler;
            foreach (short number in numbers)
            {
                sender.Send(0, number);
                receiver.Check();
            }

            short[] buffer = new short[numbers.Length];
            sender.SendData(0, ref numbers[0], numbers.Length * sizeof(short));
            receiver.WaitData(ref buffer[0], buffer.Length * sizeof(short));
            Console.WriteLine("buffer: " + string.Join(" ", buffer));

            events.OnIpc -= handler;
            ((IDisposable)events).Dispose();
            return 0;
        }
    }
}
