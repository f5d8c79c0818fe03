/*
 * Checks a named IPC channel through its COM wrapper. Two instances given the same name share one
 * channel: one sends a value or buffer with Send or SendData, and the other takes it with Wait,
 * Test, WaitData or TestData. Check raises OnIpc on an event provider that Events builds by
 * reflection. Every test opens its channels through Open, so its names carry this run's suffix.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Xunit;

namespace GPLIPC2NETLib.Tests
{

    public class GplipcNetClassTests
    {

        // Channels live on between runs, so each run names its own.
        private static readonly string Run = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Both ends of a test call this with the same name, so they meet on one channel, and the
        /// Run suffix keeps that channel apart from earlier runs.
        /// </summary>
        private static GplipcNetClass Open(string name)
        {
            GplipcNetClass ipc = new GplipcNetClass();
            ipc.SetName(name + Run);
            return ipc;
        }

        // The provider that .NET on Windows creates from the ComEventInterface attribute and Mono doesn't.
        private static _IGplipcEvents_Event Events(object ipc)
        {
            // The event provider type comes from the ComEventInterface attribute. Its constructor
            // may be non-public, hence the binding flags, and its only argument is the COM object
            // whose connection point it advises.
            Type provider = typeof(_IGplipcEvents_Event).GetCustomAttribute<ComEventInterfaceAttribute>().EventProvider;
            return (_IGplipcEvents_Event)Activator.CreateInstance(provider, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { ipc }, null);
        }

        [Fact]
        public void SetNameNamesTheChannel()
        {
            GplipcNet ipc = new GplipcNet();
            ipc.SetName("named" + Run);
            Assert.Equal("named" + Run, ipc.GetName());
        }

        [Fact]
        public void CallsBeforeSetNameFail()
        {
            // An instance with no name yet throws COMException, so SetName has to come before any
            // other call.
            Assert.Throws<COMException>(() => new GplipcNetClass().GetName());
        }

        [Fact]
        public void WaitGetsTheValueSent()
        {
            GplipcNetClass sender = Open("value"), receiver = Open("value");
            sender.Send(0, 42);
            int value;
            receiver.Wait(out value);
            Assert.Equal(42, value);
        }

        [Fact]
        public void TestTakesAValueOnlyWhenOneWaits()
        {
            GplipcNetClass sender = Open("test"), receiver = Open("test");
            int value;
            // Test returns 0 on an empty channel. It returns 1 and fills value only when something
            // is waiting.
            Assert.Equal(0, receiver.Test(out value));
            sender.Send(0, -7);
            Assert.Equal(1, receiver.Test(out value));
            Assert.Equal(-7, value);
        }

        [Fact]
        public void SendWithAttesaReturnsOnceTheValueIsTaken()
        {
            GplipcNetClass sender = Open("attesa"), receiver = Open("attesa");
            // With a first argument of 1, Send blocks until the value is taken. The 200 ms timeout
            // shows it is still blocked, and the 5000 ms bound after Wait shows the take released
            // it.
            Task send = Task.Run(() => sender.Send(1, 5));
            Assert.False(send.Wait(200));
            int value;
            receiver.Wait(out value);
            Assert.True(send.Wait(5000));
        }

        [Fact]
        public void WaitDataGetsTheBufferSent()
        {
            GplipcNetClass sender = Open("data"), receiver = Open("data");
            short[] sent = { 1, -2, 300 }, received = new short[3];
            // The size is in bytes: 3 shorts × 2 bytes = 6. ref sent[0] passes the start of the
            // array.
            sender.SendData(0, ref sent[0], 6);
            receiver.WaitData(ref received[0], 6);
            Assert.Equal(sent, received);
        }

        [Fact]
        public void TestDataOnAnEmptyChannelGivesZero()
        {
            short[] received = new short[3];
            Assert.Equal(0, Open("testdata").TestData(ref received[0], 6));
        }

        [Fact]
        public void CheckRaisesOnIpcOnlyWhenSomethingWaits()
        {
            GplipcNetClass ipc = Open("check");
            int raised = 0;
            Events(ipc).OnIpc += () => raised++;
            // The same instance both sends and checks. Check with nothing waiting raises nothing.
            ipc.Check();
            Assert.Equal(0, raised);
            ipc.Send(0, 1);
            ipc.Check();
            Assert.Equal(1, raised);
        }

        [Fact]
        public void AHandlerAddedTwiceRunsTwiceAndIsRemovedTwice()
        {
            GplipcNetClass ipc = Open("twice");
            ipc.Send(0, 1);
            _IGplipcEvents_Event events = Events(ipc);
            int raised = 0;
            _IGplipcEvents_OnIpcEventHandler handler = () => raised++;
            events.OnIpc += handler;
            events.OnIpc += handler;
            // Each += advises its own sink, so Check runs the handler twice. Check does not take
            // the waiting value, so later Checks raise again. The count goes 2, then 3 after one
            // -=, and stays 3 after the second -=.
            ipc.Check();
            Assert.Equal(2, raised);
            events.OnIpc -= handler;
            ipc.Check();
            Assert.Equal(3, raised);
            events.OnIpc -= handler;
            ipc.Check();
            Assert.Equal(3, raised);
        }

        [Fact]
        public void RemovingAHandlerNeverAddedChangesNothing()
        {
            GplipcNetClass ipc = Open("never");
            ipc.Send(0, 1);
            _IGplipcEvents_Event events = Events(ipc);
            int raised = 0;
            _IGplipcEvents_OnIpcEventHandler never = () => raised += 10;
            // Removing a handler that was never added does nothing, both before any subscription
            // and after one.
            events.OnIpc -= never;
            events.OnIpc += () => raised++;
            events.OnIpc -= never;
            ipc.Check();
            Assert.Equal(1, raised);
        }

        [Fact]
        public void AfterTheLastRemovalANewSubscriptionWorks()
        {
            GplipcNetClass ipc = Open("again");
            ipc.Send(0, 1);
            _IGplipcEvents_Event events = Events(ipc);
            int raised = 0;
            _IGplipcEvents_OnIpcEventHandler handler = () => raised++;
            events.OnIpc += handler;
            events.OnIpc -= handler;
            // After the last removal the provider can subscribe again.
            events.OnIpc += handler;
            ipc.Check();
            Assert.Equal(1, raised);
        }

        [Fact]
        public void DisposeStopsEveryHandler()
        {
            GplipcNetClass ipc = Open("dispose");
            ipc.Send(0, 1);
            _IGplipcEvents_Event events = Events(ipc);
            int raised = 0;
            events.OnIpc += () => raised++;
            events.OnIpc += () => raised++;
            ((IDisposable)events).Dispose();
            // Dispose unadvises every sink, so neither handler runs even though a value is
            // waiting.
            ipc.Check();
            Assert.Equal(0, raised);
        }
    }
}
