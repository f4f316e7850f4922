/*
 * Tests the VGIGSReplay pipe service by playing the VXVue client on the named pipe
 * "Jalvatec_Generator_GS". The static VXVue class starts the service when it is first used and
 * registers a callback that copies each delivered message into a blocking queue. It also opens one
 * client stream that every test then writes to and reads from. Command tests write framed messages
 * (signature, payload size, IDOM, payload) and check what reaches the callback, including joined
 * writes, split writes, reconnects and restarts. Notification tests call the service's notify
 * methods and read the framed bytes back off the pipe, checking header and payload field by field.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BraroRio;
using Xunit;

// The tests share the one service and the one VXVue connection
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VGIGSReplay.Tests
{
    // Plays VXVue on the pipe, on one connection that the tests share
    static class VXVue
    {
        public static readonly BraroRio.VGIGSReplay vgiServer = BraroRio.VGIGSReplay.GetVGIGSReplay;
        public static readonly BlockingCollection<byte[]> Received = new BlockingCollection<byte[]>();
        /// <summary>
        /// Static fields are initialized in textual order, so vgiServer and Received already exist
        /// when Start runs here; moving this field above them would hand Start nulls.
        /// </summary>
        static NamedPipeClientStream pipe = Start();

        static NamedPipeClientStream Start()
        {
            vgiServer.CreateService();
            // Only the first nSize bytes are kept, in an array of their own, so the assertions
            // compare exactly the message and nothing past it.
            vgiServer.SetRecvDataCallBack((pData, nSize) => Received.Add(pData.Take(nSize).ToArray()));
            return Connect();
        }

        // VXVue leaves, and the service has to take the next connection
        public static void Reconnect()
        {
            pipe.Close();
            // Waiting for Connected to turn false first keeps the check in Connect from passing on
            // the old connection that is still being torn down.
            Assert.True(SpinWait.SpinUntil(() => !vgiServer.Connected(), 5000), "The service did not see VXVue leave");
            // under Mono, a connection made before the service has closed its end is lost with it
            Thread.Sleep(500);
            pipe = Connect();
        }

        // Once the worker waits in its read, the service is stopped and started again
        public static void Restart()
        {
            Thread.Sleep(200);
            // The service is stopped before the client closes, so the stop meets a worker blocked
            // in its read rather than one that has already seen the client leave.
            vgiServer.DestroyService();
            pipe.Close();
            // the stop does not wait for the worker; started again too soon, a worker still leaving opens a second pipe
            Thread.Sleep(500);
            // Start runs CreateService again, registers the callback again and connects a new
            // client that replaces the shared stream.
            pipe = Start();
        }

        static NamedPipeClientStream Connect()
        {
            NamedPipeClientStream pkPipe = new NamedPipeClientStream(".", "Jalvatec_Generator_GS", PipeDirection.InOut);
            // Connect throws a TimeoutException if no server end is listening within 10 seconds;
            // the assertion after it then waits for the service side to report the connection too.
            pkPipe.Connect(10000);
            Assert.True(SpinWait.SpinUntil(vgiServer.Connected, 10000), "The service did not take the connection");
            return pkPipe;
        }

        public static void Clear()
        {
            // Drains anything a previous test left in the queue, so Receive cannot hand this test
            // an older message; CommandTests calls it in its constructor, which xUnit runs once
            // per test.
            byte[] pData;
            while (Received.TryTake(out pData))
            {
            }
        }

        public static byte[] Message(uint nSignature, uint nIDOM, byte[] pPayload)
        {
            MemoryStream pkMessage = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(pkMessage);
            // BinaryWriter writes little-endian, so the frame is a 12-byte header of three uint32
            // values (signature, payload length, IDOM) followed by the payload; a command with no
            // payload is exactly 12 bytes.
            bw.Write(nSignature);
            bw.Write((uint)pPayload.Length);
            bw.Write(nIDOM);
            bw.Write(pPayload);
            return pkMessage.ToArray();
        }

        public static byte[] Command(uint nIDOM, params byte[] pPayload)
        {
            // Notification expects the same signature in every header the service sends back.
            return Message(1195790422u, nIDOM, pPayload);
        }

        public static void Send(params byte[][] pMessages)
        {
            // All messages go out in one write, so the service may get several of them in a single
            // read and has to split them itself.
            byte[] pData = pMessages.SelectMany(pMessage => pMessage).ToArray();
            pipe.Write(pData, 0, pData.Length);
            pipe.Flush();
        }

        // Each piece in a write of its own, read by the service before the next one
        public static void SendInPieces(params byte[][] pPieces)
        {
            foreach (byte[] pPiece in pPieces)
            {
                Send(pPiece);
                // The pause gives the service time to read each piece on its own; without it the
                // pieces could merge into one read and the split case would go untested.
                Thread.Sleep(500);
            }
        }

        public static byte[] Receive()
        {
            byte[] pData;
            Assert.True(Received.TryTake(out pData, 5000), "No message reached the callback");
            return pData;
        }

        static byte[] Read(int nCount)
        {
            byte[] pData = new byte[nCount];
            // The read runs in a task so that a missing reply fails the test after 5 seconds
            // instead of hanging it; the loop repeats because one Read can return fewer bytes than
            // asked.
            Task pkRead = Task.Run(() =>
            {
                for (int nRead = 0; nRead < nCount;)
                {
                    nRead += pipe.Read(pData, nRead, nCount - nRead);
                }
            });
            Assert.True(pkRead.Wait(5000), "VXVue did not get the whole message");
            return pData;
        }

        // Reads one notification, checks its header, and gives its payload
        public static BinaryReader Notification(uint nIDOM, uint nSize)
        {
            BinaryReader pkHeader = new BinaryReader(new MemoryStream(Read(12)));
            Assert.Equal(1195790422u, pkHeader.ReadUInt32());
            Assert.Equal(nSize, pkHeader.ReadUInt32());
            Assert.Equal(nIDOM, pkHeader.ReadUInt32());
            // The whole payload is read here, so a test that reads only part of it still leaves
            // the pipe at the start of the next message.
            return new BinaryReader(new MemoryStream(Read((int)nSize)));
        }
    }

    public class CommandTests
    {
        public CommandTests()
        {
            VXVue.Clear();
        }

        [Fact]
        public void CommandReachesTheCallbackWhole()
        {
            MemoryStream pkPayload = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(pkPayload);
            // The payload is written packed, field by field, so the struct checks below hold only
            // if VGI_COMMAND_SET_DOSE has the same layout after its 12-byte head.
            bw.Write((byte)(Protocol_VGI.DOSE_KVP_VALID | Protocol_VGI.DOSE_MAS_VALID));
            bw.Write(81);
            bw.Write(250.0);
            bw.Write(12.5);
            bw.Write(0);
            bw.Write(Protocol_VGI.VGI_FOCUS_SET.FOCAL_L);
            byte[] pCommand = VXVue.Command(Protocol_VGI.COMMAND_SET_DOSE, pkPayload.ToArray());

            VXVue.Send(pCommand);

            byte[] pReceived = VXVue.Receive();
            // The callback must get the frame byte for byte, header included, not only the
            // payload.
            Assert.Equal(pCommand, pReceived);
            Protocol_VGI.VGI_COMMAND_SET_DOSE msg = Utils.ByteToStruct<Protocol_VGI.VGI_COMMAND_SET_DOSE>(pReceived);
            Assert.Equal(Protocol_VGI.COMMAND_SET_DOSE, msg.head.nIDOM);
            Assert.Equal(81, msg.kvp);
            Assert.Equal(250.0, msg.ma);
            Assert.Equal(12.5, msg.mas);
            Assert.Equal(Protocol_VGI.VGI_FOCUS_SET.FOCAL_L, msg.focus);
        }

        [Fact]
        public void TwoCommandsInOneWriteBothArrive()
        {
            byte[] pGetKv = VXVue.Command(Protocol_VGI.COMMAND_GET_KV);
            byte[] pSetAecField = VXVue.Command(Protocol_VGI.COMMAND_SET_AEC_FIELD, 1, 6, 0, 0, 0);

            // Both messages arrive in one write; the callback must still get them one at a time
            // and in order, as two separate arrays.
            VXVue.Send(pGetKv, pSetAecField);

            Assert.Equal(pGetKv, VXVue.Receive());
            Protocol_VGI.VGI_COMMAND_SET_AEC_FIELD msg = Utils.ByteToStruct<Protocol_VGI.VGI_COMMAND_SET_AEC_FIELD>(VXVue.Receive());
            Assert.Equal(Protocol_VGI.AEC_CHAMBER_CENTER | Protocol_VGI.AEC_CHAMBER_R, msg.aecFieldValue);
        }

        [Fact]
        public void MessagesSplitAcrossReadsArriveWhole()
        {
            byte[] pGetKv = VXVue.Command(Protocol_VGI.COMMAND_GET_KV);
            // 26 payload bytes make this message 38 bytes long. The first piece below is 12 + 15
            // bytes, the second the remaining 23 bytes plus 5 header bytes of SetFocus, then bytes
            // 5 to 9 of that header, then everything from byte 10 on.
            byte[] pSetDose = VXVue.Command(Protocol_VGI.COMMAND_SET_DOSE, Enumerable.Range(1, 26).Select(i => (byte)i).ToArray());
            byte[] pSetFocus = VXVue.Command(Protocol_VGI.COMMAND_SET_FOCUS, Protocol_VGI.VGI_FOCUS_SET.FOCAL_S);

            // a whole message and the start of the next; its end and less than a header; the header's middle; the rest
            VXVue.SendInPieces(pGetKv.Concat(pSetDose.Take(15)).ToArray(), pSetDose.Skip(15).Concat(pSetFocus.Take(5)).ToArray(),
                               pSetFocus.Skip(5).Take(5).ToArray(), pSetFocus.Skip(10).ToArray());

            Assert.Equal(pGetKv, VXVue.Receive());
            Assert.Equal(pSetDose, VXVue.Receive());
            Assert.Equal(pSetFocus, VXVue.Receive());
        }

        [Fact]
        public void ServiceTakesVXVueAgainAfterItLeaves()
        {
            // Later tests write on the new connection that Reconnect leaves in the shared field.
            VXVue.Reconnect();

            byte[] pGetFocus = VXVue.Command(Protocol_VGI.COMMAND_GET_FOCUS);
            VXVue.Send(pGetFocus);
            Assert.Equal(pGetFocus, VXVue.Receive());
        }

        [Fact]
        public void ServiceStopsCleanlyWhileReadingAndStartsAgain()
        {
            ConcurrentQueue<object> unhandled = new ConcurrentQueue<object>();
            // Exceptions thrown on the service's worker threads while it stops are collected here,
            // since they would not surface through the test's own calls.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => unhandled.Enqueue(e.ExceptionObject);

            // the worker is not always in its read when the stop lands, so stop it a few times
            for (int nStop = 0; nStop < 5; nStop++)
            {
                VXVue.Restart();
            }

            byte[] pGetFocus = VXVue.Command(Protocol_VGI.COMMAND_GET_FOCUS);
            VXVue.Send(pGetFocus);
            Assert.Equal(pGetFocus, VXVue.Receive());
            // The round trip shows the last start works, and the empty queue shows that no stop
            // threw on any thread.
            Assert.Empty(unhandled);
        }

        [Fact]
        public void MessageWithWrongSignatureIsDropped()
        {
            // Receive takes the oldest queued message, so if the bad frame had reached the
            // callback, the check below would see it instead of GetFocus; passing also shows the
            // service kept reading after it.
            VXVue.Send(VXVue.Message(0x12345678u, Protocol_VGI.COMMAND_EXIT, new byte[0]));
            byte[] pGetFocus = VXVue.Command(Protocol_VGI.COMMAND_GET_FOCUS);
            VXVue.Send(pGetFocus);

            Assert.Equal(pGetFocus, VXVue.Receive());
        }
    }

    public class NotificationTests
    {
        [Fact]
        public void FixedPayloadReachesVXVue()
        {
            // A return of 1 is the success value; 25 bytes is a flag byte, an int, two doubles and
            // an int (1 + 4 + 8 + 8 + 4).
            Assert.Equal(1, VXVue.vgiServer.GSVGI_NotifyDOSEValue(70, 200.0, 10.0, 0));

            BinaryReader br = VXVue.Notification(48, 25);
            Assert.Equal(0x0F, br.ReadByte());
            Assert.Equal(70, br.ReadInt32());
            Assert.Equal(200.0, br.ReadDouble());
            Assert.Equal(10.0, br.ReadDouble());
            Assert.Equal(0, br.ReadInt32());
        }

        [Fact]
        public void ReceptorListStringsReachVXVue()
        {
            // The argument splits on backslashes into three names; each name goes out as a length
            // byte and then its ASCII text with a closing NUL, so 6 + 7 + 11 = 24 bytes.
            Assert.Equal(1, VXVue.vgiServer.GSVGI_NotifyReceptorList("Wall\\Table\\Table Top"));

            BinaryReader br = VXVue.Notification(47, 24);
            foreach (string sReceptor in new[] { "Wall", "Table", "Table Top" })
            {
                int nLength = br.ReadByte();
                Assert.Equal(sReceptor + "\0", System.Text.Encoding.ASCII.GetString(br.ReadBytes(nLength)));
            }
        }

        [Fact]
        public void DefaultDoseValueReachesVXVueWhole()
        {
            // 48 bytes is an int, five doubles and an int (4 + 40 + 4); the fourth and fifth
            // arguments come back as doubles.
            Assert.Equal(1, VXVue.vgiServer.GSVGI_NotifyDefaultDoseValue(70, 200.0, 10.0, 0, 0, 25.0, 3));

            BinaryReader br = VXVue.Notification(258, 48);
            Assert.Equal(70, br.ReadInt32());
            Assert.Equal(200.0, br.ReadDouble());
            Assert.Equal(10.0, br.ReadDouble());
            Assert.Equal(0.0, br.ReadDouble());
            Assert.Equal(0.0, br.ReadDouble());
            Assert.Equal(25.0, br.ReadDouble());
            Assert.Equal(3, br.ReadInt32());
        }

        [Fact]
        public void PopupMessageReachesVXVueWhole()
        {
            // 16 bytes is the type byte, a length byte with "E1\0" (1 + 3), and a length byte with
            // "Door open\0" (1 + 10); each length counts the NUL.
            Assert.Equal(1, VXVue.vgiServer.GSVGI_NotifyRequirePoupMessage(2, "E1", "Door open"));

            BinaryReader br = VXVue.Notification(58, 16);
            Assert.Equal(2, br.ReadByte());
            Assert.Equal(3, br.ReadByte());
            Assert.Equal("E1\0", System.Text.Encoding.ASCII.GetString(br.ReadBytes(3)));
            Assert.Equal(10, br.ReadByte());
            Assert.Equal("Door open\0", System.Text.Encoding.ASCII.GetString(br.ReadBytes(10)));
        }

        [Fact]
        public void ShutDownAndGuiOptionAreTwoMessages()
        {
            Assert.Equal(1, VXVue.vgiServer.GSVGI_NotifyRequireShutDownPC(5));
            // Each notify call is framed as its own message, so the two replies must be read as
            // two separate headers.
            Assert.Equal(5, VXVue.Notification(59, 4).ReadInt32());

            Assert.Equal(1, VXVue.vgiServer.GSVGI_NotifyGuiOption(Protocol_VGI.VGI_GUIOPTION_SET_2D, 0, 520, 1400, 1080));
            // Only the first of the 17 payload bytes is checked; Notification has already taken
            // all of them off the pipe.
            Assert.Equal(Protocol_VGI.VGI_GUIOPTION_SET_2D, VXVue.Notification(60, 17).ReadByte());
        }

        [Fact]
        public void DoseTableReachesVXVueWhole()
        {
            int[] densityTable = { -75, -50, -25, 0, 25, 50, 75 };
            float[] maTable = { 100, 200 };
            float[] masTable = { 1, 2.5f, 4 };
            Assert.Equal(1, VXVue.vgiServer.GSVGI_NotifyDoseTable(40, 150, 0, new float[0], 7, densityTable, 2, maTable, 3, masTable));

            // The payload is written in a different order from the arguments: kV limits, mA count
            // and values, mAs count and values, a count of 0 with no entries, then the density
            // count and values, giving 4 + 4 + 4 + 8 + 4 + 12 + 4 + 4 + 28 = 72 bytes.
            BinaryReader br = VXVue.Notification(261, 72);
            Assert.Equal(40, br.ReadInt32());
            Assert.Equal(150, br.ReadInt32());
            Assert.Equal(2, br.ReadInt32());
            Assert.Equal(maTable, new[] { br.ReadSingle(), br.ReadSingle() });
            Assert.Equal(3, br.ReadInt32());
            Assert.Equal(masTable, new[] { br.ReadSingle(), br.ReadSingle(), br.ReadSingle() });
            Assert.Equal(0, br.ReadInt32());
            Assert.Equal(7, br.ReadInt32());
            Assert.Equal(densityTable, Enumerable.Range(0, 7).Select(i => br.ReadInt32()).ToArray());
        }
    }
}
