/*
 * Runs a named-pipe server on a background thread and trades framed binary messages with one
 * client at a time. Each frame is a fixed-size marshalled header (signature, payload size, message
 * code) followed by the payload. CreateService starts a worker that creates the pipe, blocks until
 * a client connects, and collects incoming bytes. It passes each complete frame to the receive
 * callback, then closes the pipe and waits for the next client when the link drops. The
 * GSVGI_Notify methods run on the caller's thread; each packs its arguments behind a header and
 * sends them through WriteData over the same pipe. DestroyService clears the run flag, closes the
 * pipe and stops the thread.
 */
using System;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography;
using BraroRio;
using System.IO.Pipes;
namespace BraroRio
{
    /// <summary>
    /// The single instance comes from GetVGIGSReplay. Its state is shared between the worker
    /// thread, which reads, and caller threads, which write through the Notify methods.
    /// </summary>
    public class VGIGSReplay
    {
        /// <summary>
        /// Trace level records every sent and received frame as a hex dump with its code name. Info
        /// and Error record service, connection and failure events.
        /// </summary>
        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Stays null if the private constructor throws in the static constructor, so
        /// GetVGIGSReplay can return null.
        /// </summary>
        private static readonly VGIGSReplay _theOneAndOnly;
        public static VGIGSReplay GetVGIGSReplay
        {
            get
            {
                return _theOneAndOnly;
            }
        }
        /// <summary>
        /// Runs once before the class is first used. A failure is logged and not rethrown, so later
        /// callers see a null instance instead of a type initialization error.
        /// </summary>
        static VGIGSReplay()
        {
            try
            {
                _theOneAndOnly = new VGIGSReplay();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Exception caught while creating VGI Singleton. {0}", ex);
            }
        }

        /// <summary>
        /// Run flag for the worker. CreateService sets it and DestroyService clears it. It is
        /// tested by DoWork, both loops in ReadData, the catch filter around Read, the teardown
        /// after a connection ends, and Connected.
        /// </summary>
        private bool m_bisWorker;
        /// <summary>
        /// Set from IsConnected after a client attaches. It is cleared when the read loop's
        /// connection ends while the service runs, and by DestroyService. WriteData sends nothing
        /// while it is false.
        /// </summary>
        private bool m_bisConnect;

        /// <summary>
        /// Replaced by a new server stream on every pass of ReadData's outer loop. The worker reads
        /// from it, caller threads write to it in WriteData, and either the worker's teardown or
        /// DestroyService closes it.
        /// </summary>
        private NamedPipeServerStream m_pipeServer;

        private Thread m_pWorkerThread;
        /// <summary>
        /// Called by OnSendData just before each pipe write whenever it is non-null. DestroyService
        /// resets it to null.
        /// </summary>
        private OnSendDataDelgate m_SendCallBack;
        /// <summary>
        /// Receives each complete frame on the worker thread. SetRecvDataCallBack sets it and
        /// DestroyService clears it.
        /// </summary>
        private OnRecvDataDelgate m_RecvCallBack;
        /// <summary>
        /// pData holds one whole frame with its header, and nSize is its length in bytes; ReadData
        /// allocates a new array for every frame.
        /// </summary>
        public delegate void OnRecvDataDelgate(byte[] pData, int nSize);

        /// <summary>
        /// Only the static constructor can call this. No thread or pipe exists until CreateService
        /// runs.
        /// </summary>
        private VGIGSReplay()
        {
            m_bisWorker = false;
            m_bisConnect = false;
            m_pipeServer = null;
            m_SendCallBack = null;
            m_RecvCallBack = null;
        }

        /// <summary>
        /// Finalizer route into DestroyService. That method does nothing but log unless a worker
        /// thread was started.
        /// </summary>
        ~VGIGSReplay()
        {
           DestroyService();
        }
        private delegate void OnSendDataDelgate(byte[] pData, int nSize);
        /// <summary>
        /// Thread entry started by CreateService. ReadData loops on m_bisWorker itself and returns
        /// normally only after the flag is false, so this loop ends right after that return.
        /// </summary>
        public void DoWork()
        {
            while (m_bisWorker)
            {
                ReadData();
            }
        }

        /// <summary>
        /// The flag is set before Start so the new thread's first loop tests see it as true. If
        /// creating or starting the thread throws, the flag is cleared and the method returns
        /// false. Each call starts a new thread and replaces the stored thread reference.
        /// </summary>
        public bool CreateService()
        {
            logger.Info("Starting VGI Service");
            try {
                m_bisWorker = true;
                m_pWorkerThread = new Thread(new ThreadStart(DoWork));
                m_pWorkerThread.Start();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Exception caught while creating VGI service. {0}", ex);
                System.Console.WriteLine("{0} exception caught.", ex);
                m_bisWorker = false;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Does nothing but log when no worker thread was started. Otherwise it tears down the pipe
        /// and the thread, and drops both callbacks so no frame reaches a former receiver.
        /// </summary>
        public void DestroyService()
        {
            logger.Info("Terminating VGI Service");
            if (m_pWorkerThread != null)
            {
                // Cleared first so that two things happen. The catch filter in ReadData treats an
                // exception from the pipe closing under a blocked Read as shutdown. The worker
                // also skips its own teardown block, which would otherwise race with the code
                // below on the same pipe.
                m_bisWorker = false;
                if (m_pipeServer != null) {
                    try
                    {
                        // Any exception from Flush, Disconnect or Close is logged and shutdown
                        // continues. If the failure comes before the null assignment, m_pipeServer
                        // keeps its reference.
                        m_pipeServer.Flush();
                        if (m_pipeServer.IsConnected)
                        {
                            m_pipeServer.Disconnect();
                        }
                        m_pipeServer.Close();
                        m_pipeServer = null;
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Exception caught while terminating VGI service. {0}", ex);
                    }
                }
                m_bisConnect = false;

                // Stops the worker thread whether or not it has already left its loops after the
                // flag and pipe changes above.
                m_pWorkerThread.Abort();

                m_pWorkerThread = null;
                m_SendCallBack = null;
                m_RecvCallBack = null;
            }
        }

        /// <summary>
        /// Decodes the header only to log the code name, so pData must hold at least a whole
        /// header. The hex dump covers the whole array, not just nSize bytes. For buffers from
        /// MemoryStream.GetBuffer, that can include unused capacity past the frame.
        /// </summary>
        private void OnSendData(byte[] pData, int nSize)
        {
            Protocol_VGI.VGI_HEADER pkGSVGI_Header = Utils.ByteToStruct<Protocol_VGI.VGI_HEADER>(pData);
            logger.Trace("Sending Message [{2}] (Size: {1}): [{0}]", BitConverter.ToString(pData), nSize, Protocol_VGI.VGICodeToStr(pkGSVGI_Header.nIDOM));
            if (m_SendCallBack != null) {
                m_SendCallBack(pData, nSize);
            }
        }

        /// <summary>
        /// Called by ReadData with an exact-size array for one frame. It logs the frame's code and
        /// bytes, then forwards it on the worker thread. If no callback is set, the frame is logged
        /// and dropped.
        /// </summary>
        private void OnRecvData(byte[] pData, int nSize)
        {
            Protocol_VGI.VGI_HEADER pkVGIGS_Header = Utils.ByteToStruct<Protocol_VGI.VGI_HEADER>(pData);
            logger.Trace("Receiving Message [{2}] (Size: {1}): [{0}]", BitConverter.ToString(pData), nSize, Protocol_VGI.VGICodeToStr(pkVGIGS_Header.nIDOM));
            if (m_RecvCallBack != null) {
                m_RecvCallBack(pData, nSize);
            }
        }

        /// <summary>
        /// May be called before or after CreateService. The field is read per frame, so a new
        /// callback takes effect from the next frame delivered.
        /// </summary>
        public void SetRecvDataCallBack(OnRecvDataDelgate fpCallback)
        {
            m_RecvCallBack = fpCallback;
        }

        /// <summary>
        /// Each pass of the outer loop serves one client. It creates the pipe, waits for a
        /// connection, reads and parses until the client closes or an IOException occurs, then
        /// tears down the pipe while still running. Between reads, pkRecvBuffer stays positioned at
        /// its end so new bytes are appended. Frames are always cut from its start.
        /// </summary>
        public void ReadData()
        {
            // Accumulation buffer for this call. After each read is parsed, it keeps only the
            // bytes not yet consumed, from offset 0.
            MemoryStream pkRecvBuffer = new MemoryStream();

            int nRecvSize = 0;
            long lLeftOver = 0;

            // Scratch buffer for one Read. Its length matches the in and out buffer sizes given to
            // the pipe.
            byte[] pbyRecvBuffer = new byte[VGIGSType.VGIGS_BUFFER_SIZE];

            // Marshalled header size. Parsing needs at least this many buffered bytes before it
            // inspects a frame.
            int nHeaderSize = Marshal.SizeOf(typeof(Protocol_VGI.VGI_HEADER));

            while (m_bisWorker)
            {
                // maxNumberOfServerInstances is 1, so the previous instance must be closed before
                // a new one with the same name can be created. The teardown at the end of each
                // pass does that.
                m_pipeServer = new NamedPipeServerStream("Jalvatec_Generator_GS", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, VGIGSType.VGIGS_BUFFER_SIZE, VGIGSType.VGIGS_BUFFER_SIZE);
                try
                {
                    logger.Info("VGI Waiting for connection on ({0})", "Jalvatec_Generator_GS");
                    // Blocks the worker until a client connects. If this throws an IOException,
                    // m_bisConnect is still false from the constructor or the previous teardown,
                    // so the read loop is skipped and the pipe is rebuilt.
                    m_pipeServer.WaitForConnection();
                    m_bisConnect = m_pipeServer.IsConnected;
                    logger.Info("Connection Established with VXVue");

                }
                catch (IOException ex)
                {
                    // The exception may arrive with the pipe connected, so it is disconnected
                    // here. The pipe is closed by the teardown after the read loop.
                    logger.Error(ex, "IO Exception caught while waiting for VGI connection to be established. {0}", ex);
                    if (m_pipeServer.IsConnected)
                    {
                        m_pipeServer.Disconnect();
                    }
                }

                while (m_bisConnect)
                {
                    try
                    {
                        // Blocks until data arrives and returns at most the scratch buffer's
                        // length. A return of 0 means the client closed its end.
                        nRecvSize = m_pipeServer.Read(pbyRecvBuffer, 0, pbyRecvBuffer.Length);
                        if (nRecvSize > 0)
                        {
                            // Appends after any leftover tail, because the position was left at
                            // the end. Parsing then restarts at offset 0, so earlier incomplete
                            // frames are checked again together with the new bytes.
                            pkRecvBuffer.Write(pbyRecvBuffer, 0, nRecvSize);
                            pkRecvBuffer.Seek(0, SeekOrigin.Begin);
                            byte[] pbyHeaderBuffer = new byte[nHeaderSize];
                            lLeftOver = pkRecvBuffer.Length - pkRecvBuffer.Position;
                            // Cuts as many frames as the buffered bytes allow. Fewer bytes than
                            // one header stops the loop, and those bytes are kept for the next
                            // read.
                            while (lLeftOver > 0 && lLeftOver >= nHeaderSize)
                            {
                                pkRecvBuffer.Read(pbyHeaderBuffer, 0, nHeaderSize);
                                Protocol_VGI.VGI_HEADER pkVGIGS_Header = Utils.ByteToStruct<Protocol_VGI.VGI_HEADER>(pbyHeaderBuffer);
                                // If a header-sized chunk has the wrong signature, it is consumed
                                // and skipped. The next test starts right after the chunk, not one
                                // byte later.
                                if (pkVGIGS_Header.Signature == Protocol_VGI.VGI_HEADER_INIT.Signature)
                                {
                                    // Frame length is header plus payload. For example, with a
                                    // header of, say, 12 bytes and nSize 5, lMsgSize is 17. With
                                    // 15 bytes left the frame waits; with 20 left it is delivered
                                    // and 3 bytes remain.
                                    long lMsgSize = nHeaderSize + pkVGIGS_Header.nSize;
                                    if (lMsgSize >= nHeaderSize && lLeftOver >= lMsgSize)
                                    {
                                        int nMsgSize = (int)lMsgSize;
                                        byte[] pbyMsgBuffer = new byte[nMsgSize];
                                        // Steps back over the header already read, so the
                                        // delivered array starts at the signature and holds header
                                        // and payload together.
                                        pkRecvBuffer.Seek(-nHeaderSize, SeekOrigin.Current);
                                        pkRecvBuffer.Read(pbyMsgBuffer, 0, nMsgSize);
                                        OnRecvData(pbyMsgBuffer, nMsgSize);
                                    }
                                    else
                                    {
                                        // Incomplete frame: rewind to its header and stop, so the
                                        // same header is parsed again once the rest arrives.
                                        pkRecvBuffer.Seek(-nHeaderSize, SeekOrigin.Current);
                                        break;
                                    }
                                }
                                lLeftOver = pkRecvBuffer.Length - pkRecvBuffer.Position;
                            }
                            // Compacts the buffer. The unread tail is copied to offset 0, the
                            // stream is truncated and the tail rewritten, and the position is left
                            // at the tail's end so the next Write appends. Example: 40 buffered
                            // bytes with 34 consumed leave 6 bytes at offsets 0 to 5 and position
                            // 6.
                            if (lLeftOver > 0)
                            {
                                byte[] pbyLeftOver = new byte[lLeftOver];
                                pkRecvBuffer.Read(pbyLeftOver, 0, Convert.ToInt32(lLeftOver));
                                pkRecvBuffer.SetLength(0);
                                pkRecvBuffer.Write(pbyLeftOver, 0, Convert.ToInt32(lLeftOver));
                                pkRecvBuffer.Seek(lLeftOver, SeekOrigin.Begin);
                            }
                            else
                            {
                                // Everything was consumed, so the buffer is emptied and the next
                                // read starts at offset 0.
                                pkRecvBuffer.SetLength(0);
                            }
                        }
                        else
                        {
                            // Zero bytes means the client has gone. Leave the read loop so the
                            // pipe is torn down and a new client can connect.
                            break;
                        }
                        Array.Clear(pbyRecvBuffer, 0, VGIGSType.VGIGS_BUFFER_SIZE);
                        // Pause of 100 ms between reads. Bytes that arrive meanwhile wait in the
                        // pipe and come back from the next Read, possibly as several frames at
                        // once.
                        Thread.Sleep(100);
                    }
                    catch (IOException ex)
                    {
                        // A broken pipe ends this connection only. The outer loop keeps running
                        // and waits for the next client.
                        logger.Error(ex, "IO Exception caught while receiving message. {0}", ex);
                        break;
                    }
                    catch (Exception) when (!m_bisWorker)
                    {
                        // DestroyService has closed the pipe under the read
                        break;
                    }
                }

                // Skipped during shutdown, when DestroyService closes the pipe and sets it to
                // null. Otherwise the pipe is flushed, disconnected and closed, so the next pass
                // can create a new single instance.
                if (m_bisWorker)
                {
                    m_bisConnect = false;
                    if (m_pipeServer != null)
                    {
                        if (m_pipeServer.IsConnected)
                        {
                            m_pipeServer.Flush();
                            m_pipeServer.Disconnect();
                        }
                        m_pipeServer.Close();
                        m_pipeServer = null;
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the two flags. A client that has just dropped still counts as connected until
        /// the worker's Read returns and the connection is torn down.
        /// </summary>
        public bool Connected()
        {
            return m_bisWorker && m_bisConnect;
        }

        /// <summary>
        /// Sends the first nSize bytes of pData on the caller's thread. With no pipe or no client,
        /// nothing is sent and the result is still true. False comes only from an exception in
        /// logging, the send callback or the write. The Notify methods turn the bool into 1 or 0
        /// with Convert.ToInt32.
        /// </summary>
        public bool WriteData(byte[] pData, int nSize)
        {
            if (m_pipeServer != null && m_bisConnect)
            {
                try
                {
                    OnSendData(pData, nSize);
                    m_pipeServer.Write(pData, 0, nSize);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Exception caught while sending message. {0}", ex);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Payload is the single byte nFocus, so the frame is the header length plus 1.
        /// </summary>
        public int GSVGI_NotifyFocus(byte nFocus)
        {
            Protocol_VGI.VGI_HEADER pkFocusMsg = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkFocusMsg.nIDOM = 35;

            // Set Size
            pkFocusMsg.nSize = 1;

            // StructToByte gives the header at its marshalled size, with the code and payload size
            // set above. Every Notify method writes this header before its payload.
            byte[] pkHeader = Utils.StructToByte(pkFocusMsg);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);
            pkMemoryStream.WriteByte(nFocus);

            int nSize = Convert.ToInt32(pkHeader.Length + pkFocusMsg.nSize);

            // GetBuffer returns the stream's whole internal array, which can be longer than the
            // bytes written. nSize limits WriteData to the frame itself.
            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// Payload is the 4 bytes of nVKV, in the machine byte order that BitConverter uses.
        /// </summary>
        public int GSVGI_NotifyKV(int nVKV)
        {
            Protocol_VGI.VGI_HEADER pkKV = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkKV.nIDOM = 36;

            // Set Size
            pkKV.nSize = 4;

            byte[] pkHeader = Utils.StructToByte(pkKV);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);
            pkMemoryStream.Write(BitConverter.GetBytes(nVKV), 0, 4);

            int nSize = Convert.ToInt32(pkHeader.Length + pkKV.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// Payload is the 8-byte IEEE 754 form of dMA, in machine byte order.
        /// </summary>
        public int GSVGI_NotifyMA(double dMA)
        {
            Protocol_VGI.VGI_HEADER pkMA = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkMA.nIDOM = 37;

            // Set Size
            pkMA.nSize = 8;

            byte[] pkHeader = Utils.StructToByte(pkMA);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);
            pkMemoryStream.Write(BitConverter.GetBytes(dMA), 0, 8);

            int nSize = Convert.ToInt32(pkHeader.Length + pkMA.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// Payload is the 4 bytes of nMS, in machine byte order.
        /// </summary>
        public int GSVGI_NotifyMS(int nMS)
        {
            Protocol_VGI.VGI_HEADER pkMS = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkMS.nIDOM = 38;

            // Set Size
            pkMS.nSize = 4;

            byte[] pkHeader = Utils.StructToByte(pkMS);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);
            pkMemoryStream.Write(BitConverter.GetBytes(nMS), 0, 4);

            int nSize = Convert.ToInt32(pkHeader.Length + pkMS.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// Payload is the 8-byte double dMAS, in machine byte order.
        /// </summary>
        public int GSVGI_NotifyMAS(double dMAS)
        {
            Protocol_VGI.VGI_HEADER pkMAS = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkMAS.nIDOM = 39;

            // Set Size
            pkMAS.nSize = 8;

            byte[] pkHeader = Utils.StructToByte(pkMAS);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);
            pkMemoryStream.Write(BitConverter.GetBytes(dMAS), 0, 8);

            int nSize = Convert.ToInt32(pkHeader.Length + pkMAS.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// One-byte payload holding the signed density value.
        /// </summary>
        public int GSVGI_NotifyDensity(sbyte nDesity)
        {
            Protocol_VGI.VGI_HEADER pkDensity = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkDensity.nIDOM = 40;

            // Set Size
            pkDensity.nSize = 1;

            byte[] pkHeader = Utils.StructToByte(pkDensity);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);
            // The sbyte is widened to a 16-bit value, and only the first of its two bytes is
            // written. On a little-endian machine that is the low byte, which matches the sbyte's
            // bit pattern; for example, -1 becomes 0xFFFF and 0xFF is sent.
            pkMemoryStream.Write(BitConverter.GetBytes(Convert.ToInt16(nDesity)), 0, 1);

            int nSize = Convert.ToInt32(pkHeader.Length + pkDensity.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// One-byte payload holding nDOSEMode unchanged.
        /// </summary>
        public int GSVGI_NotifyDOSEMode(byte nDOSEMode)
        {
            Protocol_VGI.VGI_HEADER pkDOSEMode = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkDOSEMode.nIDOM = 41;

            // Set Size
            pkDOSEMode.nSize = 1;

            byte[] pkHeader = Utils.StructToByte(pkDOSEMode);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);
            pkMemoryStream.WriteByte(nDOSEMode);

            int nSize = Convert.ToInt32(pkHeader.Length + pkDOSEMode.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// Five-byte payload: nType, then the 4 bytes of nValue. nSize must equal the bytes
        /// actually written so the receiver's framing consumes exactly this frame.
        /// </summary>
        public int GSVGI_NotifyAECField(byte nType, uint nValue)
        {
            Protocol_VGI.VGI_HEADER pkAECField = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkAECField.nIDOM = 42;

            // Set Size
            pkAECField.nSize = 5;

            byte[] pkHeader = Utils.StructToByte(pkAECField);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            // nType
            pkMemoryStream.WriteByte(nType);

            // nValue
            pkMemoryStream.Write(BitConverter.GetBytes(nValue), 0, 4);

            int nSize = Convert.ToInt32(pkHeader.Length + pkAECField.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// One-byte payload holding nFilm.
        /// </summary>
        public int GSVGI_NotifyAECFILM(byte nFilm)
        {
            Protocol_VGI.VGI_HEADER pkAECFilm = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkAECFilm.nIDOM = 43;

            // Set Size
            pkAECFilm.nSize = 1;

            byte[] pkHeader = Utils.StructToByte(pkAECFilm);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            // nFilm
            pkMemoryStream.WriteByte(nFilm);

            int nSize = Convert.ToInt32(pkHeader.Length + pkAECFilm.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// One-byte payload holding nDAPStatus.
        /// </summary>
        public int GSVGI_NotifyDAPStatus(byte nDAPStatus)
        {
            Protocol_VGI.VGI_HEADER pkDAPStatus = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkDAPStatus.nIDOM = 44;

            // Set Size
            pkDAPStatus.nSize = 1;

            byte[] pkHeader = Utils.StructToByte(pkDAPStatus);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            // nDAPStatus
            pkMemoryStream.WriteByte(nDAPStatus);


            int nSize = Convert.ToInt32(pkHeader.Length + pkDAPStatus.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// Payload is the 4 bytes of the unsigned nFunction, in machine byte order.
        /// </summary>
        public int GSVGI_NotifyFunction(uint nFunction)
        {
            Protocol_VGI.VGI_HEADER pkFunction = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkFunction.nIDOM = 45;

            // Set Size
            pkFunction.nSize = 4;

            byte[] pkHeader = Utils.StructToByte(pkFunction);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            // nFunction
            pkMemoryStream.Write(BitConverter.GetBytes(nFunction), 0, 4);


            int nSize = Convert.ToInt32(pkHeader.Length + pkFunction.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// A null argument throws before anything is sent. nSize is the length of the converted
        /// byte array, not the character count, so it follows whatever StringToNullByte returns.
        /// </summary>
        public int GSVGI_NotifyReceptor(string sReceptor)
        {
            Protocol_VGI.VGI_HEADER pkReceptor = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(100);

            // Max Length
            string sData = String.Empty;


            // Long names are cut to their first 254 characters. Shorter ones pass through
            // unchanged.
            if (sReceptor.Length > 254)
            {
                sData = sReceptor.Substring(0, 254);
            }
            else
            {
                sData = sReceptor.Substring(0, sReceptor.Length);
            }

            byte[] sbyteReceptor = Utils.StringToNullByte(sData);

            // Set ID
            pkReceptor.nIDOM = 46;

            // Set Size
            pkReceptor.nSize = Convert.ToUInt32(sbyteReceptor.Length);

            byte[] pkHeader = Utils.StructToByte(pkReceptor);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            // Receptor
            pkMemoryStream.Write(sbyteReceptor, 0, sbyteReceptor.Length);

            int nSize = Convert.ToInt32(pkHeader.Length + pkReceptor.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// Splits szReceptor on backslashes and sends each part as a length byte followed by its
        /// converted bytes. An empty input still gives one empty part. Unlike NotifyReceptor, the
        /// parts are not cut to 254 characters, and the (byte) cast keeps only the low eight bits
        /// of each length.
        /// </summary>
        public int GSVGI_NotifyReceptorList(string szReceptor)
        {
            Protocol_VGI.VGI_HEADER pkReceptorList = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(512);

            // Set ID
            pkReceptorList.nIDOM = 47;

            // Placeholder. The header is written once to reserve its bytes and written again after
            // the loop with the summed payload size.
            pkReceptorList.nSize = 0;

            // Set Header
            byte[] pkHeader = Utils.StructToByte(pkReceptorList);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            // Split
            string[] szString = szReceptor.Split('\\');

            // Parts are sent in their order within the input string.
            foreach (string sReceptor in szString)
            {
                byte[] sbyteReceptor = Utils.StringToNullByte(sReceptor);

                // Write Length
                pkMemoryStream.WriteByte((byte)sbyteReceptor.Length);

                // Receptor
                pkMemoryStream.Write(sbyteReceptor, 0, sbyteReceptor.Length);

                // Each part adds its byte length plus one for its length byte. Example: parts that
                // convert to 2 and 3 bytes give nSize = 3 + 4 = 7.
                pkReceptorList.nSize = pkReceptorList.nSize + (uint)(sbyteReceptor.Length + 1);

            }
            // Same struct type as the placeholder, so the new header has the same marshalled
            // length.
            pkHeader = Utils.StructToByte(pkReceptorList);
            // Writing at offset 0 overwrites only the placeholder header. The parts written after
            // it stay in place.
            pkMemoryStream.Seek(0, SeekOrigin.Begin);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            int nSize = Convert.ToInt32(pkHeader.Length + pkReceptorList.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// Payload of 25 bytes: 1 mask byte, then 4 (kV), 8 (mA), 8 (mAs) and 4 (ms).
        /// </summary>
        public int GSVGI_NotifyDOSEValue(int nKV, double dMA, double dMAS, int nMS)
        {
            Protocol_VGI.VGI_HEADER pkDoseValue = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkDoseValue.nIDOM = 48;

            // Set Size
            pkDoseValue.nSize = 25;

            byte[] pkHeader = Utils.StructToByte(pkDoseValue);

            // Set Mask
            byte nMask = 0x00;
            // The mask here marks all four values as valid. BitConverter has no byte overload, so
            // the mask is widened before conversion and only the first byte of the result is
            // written; on a little-endian machine that byte is the mask itself.
            nMask |= Protocol_VGI.DOSE_KVP_VALID;
            nMask |= Protocol_VGI.DOSE_MA_VALID;
            nMask |= Protocol_VGI.DOSE_MAS_VALID;
            nMask |= Protocol_VGI.DOSE_MS_VALID;

            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            // nMask
            pkMemoryStream.Write(BitConverter.GetBytes(nMask), 0, Marshal.SizeOf(typeof(byte)));

            // nKV
            pkMemoryStream.Write(BitConverter.GetBytes(nKV), 0, 4);

            // dMA
            pkMemoryStream.Write(BitConverter.GetBytes(dMA), 0, 8);

            // dMAS
            pkMemoryStream.Write(BitConverter.GetBytes(dMAS), 0, 8);

            // nMS
            pkMemoryStream.Write(BitConverter.GetBytes(nMS), 0, 4);

            // Header length plus the 25 bytes written above; the declared size must match them.
            int nSize = Convert.ToInt32(pkHeader.Length + pkDoseValue.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// Payload is the 4 bytes of nVHU, in machine byte order.
        /// </summary>
        public int GSVGI_NotifyHUValue(int nVHU)
        {
            Protocol_VGI.VGI_HEADER pkHUValue = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkHUValue.nIDOM = 49;

            // Set Size
            pkHUValue.nSize = 4;

            byte[] pkHeader = Utils.StructToByte(pkHUValue);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            // nVHU
            pkMemoryStream.Write(BitConverter.GetBytes(nVHU), 0, 4);

            int nSize = Convert.ToInt32(pkHeader.Length + pkHUValue.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }


        /// <summary>
        /// One-byte payload holding nExposureStatus.
        /// </summary>
        public int GSVGI_NotifyExposureStatus(byte nExposureStatus)
        {
            Protocol_VGI.VGI_HEADER pkExposureStatus = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkExposureStatus.nIDOM = 50;

            // Set Size
            pkExposureStatus.nSize = 1;

            byte[] pkHeader = Utils.StructToByte(pkExposureStatus);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            // nExposureStatus
            pkMemoryStream.WriteByte(nExposureStatus);

            int nSize = Convert.ToInt32(pkHeader.Length + pkExposureStatus.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// One-byte payload holding nGeneratorStatus.
        /// </summary>
        public int GSVGI_NotifyGeneratorStatus(byte nGeneratorStatus)
        {
            Protocol_VGI.VGI_HEADER pkGeneratorStatus = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkGeneratorStatus.nIDOM = 51;

            // Set Size
            pkGeneratorStatus.nSize = 1;

            byte[] pkHeader = Utils.StructToByte(pkGeneratorStatus);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            // nGeneratorStatus
            pkMemoryStream.WriteByte(nGeneratorStatus);
            

            int nSize = Convert.ToInt32(pkHeader.Length + pkGeneratorStatus.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// Layout: nType, code length byte, code bytes, message length byte, message bytes. nSize
        /// is the two byte arrays plus 3 for the three single bytes. A null code or message throws
        /// before anything is sent.
        /// </summary>
        public int GSVGI_NotifyError(byte nType, string sCode, string sMsg)
        {
            Protocol_VGI.VGI_HEADER pkError = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(562);

            // Max Length
            string sCD = String.Empty;
            string sDesc = String.Empty;

            // Cutting to 254 characters keeps Length + 1 at most 255, so the Convert.ToByte calls
            // below do not overflow.
            if (sCode.Length > 254)
            {
                sCD = sCode.Substring(0, 254);
            }
            else
            {
                sCD = sCode.Substring(0, sCode.Length);
            }

            if (sMsg.Length > 254)
            {
                sDesc = sMsg.Substring(0, 254);
            }
            else
            {
                sDesc = sMsg.Substring(0, sMsg.Length);
            }

            byte[] nNullCode = Utils.StringToNullByte(sCD);
            byte[] nNullMsg = Utils.StringToNullByte(sDesc);

            // The length bytes come from character counts plus one, while nSize uses the converted
            // array lengths. Example: code "E12" and message "Overheat" give nCodeLen 4 and
            // nDescLen 9.
            byte nCodeLen = Convert.ToByte(sCD.Length + 1);
            byte nDescLen = Convert.ToByte(sDesc.Length + 1);

            // Set ID
            pkError.nIDOM = 52;

            // Set Size
            pkError.nSize = Convert.ToUInt32(nNullCode.Length + nNullMsg.Length + 3);

            byte[] pkHeader = Utils.StructToByte(pkError);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            // nType
            pkMemoryStream.WriteByte(nType);

            // nCodeLen
            pkMemoryStream.WriteByte(nCodeLen);

            // sCode
            pkMemoryStream.Write(nNullCode, 0, nNullCode.Length);

            // nDesLen
            pkMemoryStream.WriteByte(nDescLen);

            // sMsg
            pkMemoryStream.Write(nNullMsg, 0, nNullMsg.Length);

            int nSize = Convert.ToInt32(pkHeader.Length + pkError.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// Same layout and truncation as NotifyError, sent under its own code.
        /// </summary>
        public int GSVGI_NotifyWarning(byte nType, string sCode, string sMsg)
        {
            Protocol_VGI.VGI_HEADER pkWarning = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(100);

            // Max Length
            string sCD = String.Empty;
            string sDesc = String.Empty;

            if (sCode.Length > 254)
            {
                sCD = sCode.Substring(0, 254);
            }
            else
            {
                sCD = sCode.Substring(0, sCode.Length);
            }

            if (sMsg.Length > 254)
            {
                sDesc = sMsg.Substring(0, 254);
            }
            else
            {
                sDesc = sMsg.Substring(0, sMsg.Length);
            }

            byte[] nNullCode = Utils.StringToNullByte(sCD);
            byte[] nNullMsg = Utils.StringToNullByte(sDesc);

            byte nCodeLen = Convert.ToByte(sCD.Length + 1);
            byte nDescLen = Convert.ToByte(sDesc.Length + 1);

            // Set ID
            pkWarning.nIDOM = 53;

            // Set Size
            pkWarning.nSize = Convert.ToUInt32(nNullCode.Length + nNullMsg.Length + 3);

            byte[] pkHeader = Utils.StructToByte(pkWarning);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            // nType
            pkMemoryStream.WriteByte(nType);

            // nCodeLen
            pkMemoryStream.WriteByte(nCodeLen);

            // sCode
            pkMemoryStream.Write(nNullCode, 0, nNullCode.Length);

            // nDesLen
            pkMemoryStream.WriteByte(nDescLen);

            // sMsg
            pkMemoryStream.Write(nNullMsg, 0, nNullMsg.Length);

            int nSize = Convert.ToInt32(pkHeader.Length + pkWarning.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// Same as NotifyError but without the leading nType byte, so nSize adds 2 instead of 3.
        /// </summary>
        public int GSVGI_NotifyInterLock(string sCode, string sMsg)
        {
            Protocol_VGI.VGI_HEADER pkInterLock = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(100);

            // Max Length
            string sCD = String.Empty;
            string sDesc = String.Empty;

            if (sCode.Length > 254)
            {
                sCD = sCode.Substring(0, 254);
            }
            else
            {
                sCD = sCode.Substring(0, sCode.Length);
            }

            if (sMsg.Length > 254)
            {
                sDesc = sMsg.Substring(0, 254);
            }
            else
            {
                sDesc = sMsg.Substring(0, sMsg.Length);
            }

            byte[] nNullCode = Utils.StringToNullByte(sCD);
            byte[] nNullMsg = Utils.StringToNullByte(sDesc);

            byte nCodeLen = Convert.ToByte(sCD.Length + 1);
            byte nDescLen = Convert.ToByte(sDesc.Length + 1);

            // Set ID
            pkInterLock.nIDOM = 54;

            // Set Size
            pkInterLock.nSize = Convert.ToUInt32(nNullCode.Length + nNullMsg.Length + 2);

            byte[] pkHeader = Utils.StructToByte(pkInterLock);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            // nCodeLen
            pkMemoryStream.WriteByte(nCodeLen);

            // sCode
            pkMemoryStream.Write(nNullCode, 0, nNullCode.Length);

            // nDesLen
            pkMemoryStream.WriteByte(nDescLen);

            // sMsg
            pkMemoryStream.Write(nNullMsg, 0, nNullMsg.Length);

            int nSize = Convert.ToInt32(pkHeader.Length + pkInterLock.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// Builds the frame with BinaryWriter from a VGI_NOTIFY_DOSE_TABLE, whose constructor sets
        /// the header code and payload size.
        /// </summary>
        public int GSVGI_NotifyDoseTable(int minKvp, int maxKvp, int msTableSize, float[] msTable, int densityTableSize, int[] densityTable,
                                            int maTableSize, float[] maTable, int masTableSize, float[] masTable)
        {
            // Using VGI_NOTIfY_DOSE_TABLE structure is not suitable due to several "size" variables.
            Protocol_VGI.VGI_NOTIFY_DOSE_TABLE VGI = new Protocol_VGI.VGI_NOTIFY_DOSE_TABLE(minKvp, maxKvp,
                                                                                        msTableSize, msTable,
                                                                                        densityTableSize, densityTable,
                                                                                        maTableSize, maTable,
                                                                                        masTableSize, masTable);
            // Frame size is the marshalled header plus the payload size stored in head.nSize.
            // WriteData sends exactly this many bytes, so the fields written below must add up to
            // head.nSize.
            int nSize = Marshal.SizeOf(typeof(Protocol_VGI.VGI_HEADER)) + Convert.ToInt32(VGI.head.nSize);
            MemoryStream sendbuffer = new MemoryStream(nSize);
            BinaryWriter bw = new BinaryWriter(sendbuffer);

            // Header fields go out as signature, size, code. BinaryWriter writes each primitive
            // little-endian at its declared width, independent of the machine's byte order.
            bw.Write(VGI.head.Signature);
            bw.Write(VGI.head.nSize);
            bw.Write(VGI.head.nIDOM);
            bw.Write(VGI.minKvp);
            bw.Write(VGI.maxKvp);
            // Each table is written as its count, then its elements, in the order mA, mAs, ms,
            // density, which differs from the parameter order. Each loop runs to the count field,
            // so each array needs at least that many elements.
            bw.Write(VGI.maTableSize);
            for (int i = 0; i < VGI.maTableSize; i++)
            {
                bw.Write(VGI.maTable[i]);
            }
            bw.Write(VGI.masTableSize);
            for (int i = 0; i < VGI.masTableSize; i++)
            {
                bw.Write(VGI.masTable[i]);
            }
            bw.Write(VGI.msTableSize);
            for (int i = 0; i < VGI.msTableSize; i++)
            {
                bw.Write(VGI.msTable[i]);
            }
            // Density entries are ints here, where the other three tables hold floats.
            bw.Write(VGI.densityTableSize);
            for (int i = 0; i < VGI.densityTableSize; i++)
            {
                bw.Write(VGI.densityTable[i]);
            }
            return Convert.ToInt32(WriteData(sendbuffer.GetBuffer(), nSize));
        }

        /// <summary>
        /// Header-only frame: nSize is 0, so the whole message is the marshalled header.
        /// </summary>
        public int GSVGI_NotifyClearError()
        {
            Protocol_VGI.VGI_HEADER pkErrorClear = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkErrorClear.nIDOM = 55;

            // Set Size
            pkErrorClear.nSize = 0;

            byte[] pkHeader = Utils.StructToByte(pkErrorClear);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);
            
            int nSize = Convert.ToInt32(pkHeader.Length + pkErrorClear.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// Header-only frame with its own code and no payload.
        /// </summary>
        public int GSVGI_NotifyClearWarning()
        {
            Protocol_VGI.VGI_HEADER pkWarningClear = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkWarningClear.nIDOM = 56;

            // Set Size
            pkWarningClear.nSize = 0;

            byte[] pkHeader = Utils.StructToByte(pkWarningClear);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            int nSize = Convert.ToInt32(pkHeader.Length + pkWarningClear.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// Header-only frame with its own code and no payload.
        /// </summary>
        public int GSVGI_NotifyClearInterLock()
        {
            Protocol_VGI.VGI_HEADER pkInterLockClear = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkInterLockClear.nIDOM = 57;

            // Set Size
            pkInterLockClear.nSize = 0;

            byte[] pkHeader = Utils.StructToByte(pkInterLockClear);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            int nSize = Convert.ToInt32(pkHeader.Length + pkInterLockClear.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// Same layout as NotifyError, with the title in place of the code. nType is an int, but
        /// only the first byte of its BitConverter bytes is written; on a little-endian machine
        /// that is the low byte, so values above 255 lose their upper bits.
        /// </summary>
        public int GSVGI_NotifyRequirePoupMessage(int nType, string sTitle, string sMsg)
        {
            Protocol_VGI.VGI_HEADER pkPopupMessage = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(100);

            // Max Length
            string sCD = String.Empty;
            string sDesc = String.Empty;

            if (sTitle.Length > 254)
            {
                sCD = sTitle.Substring(0, 254);
            }
            else
            {
                sCD = sTitle.Substring(0, sTitle.Length);
            }

            if (sMsg.Length > 254)
            {
                sDesc = sMsg.Substring(0, 254);
            }
            else
            {
                sDesc = sMsg.Substring(0, sMsg.Length);
            }

            byte[] nNullCode = Utils.StringToNullByte(sCD);
            byte[] nNullMsg = Utils.StringToNullByte(sDesc);

            byte nCodeLen = Convert.ToByte(sCD.Length + 1);
            byte nDescLen = Convert.ToByte(sDesc.Length + 1);

            // Set ID
            pkPopupMessage.nIDOM = 58;

            // Set Size
            pkPopupMessage.nSize = Convert.ToUInt32(nNullCode.Length + nNullMsg.Length + 3);

            byte[] pkHeader = Utils.StructToByte(pkPopupMessage);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            // nType
            pkMemoryStream.Write(BitConverter.GetBytes(nType), 0, 1);

            // nCodeLen
            pkMemoryStream.WriteByte(nCodeLen);

            // sTitle
            pkMemoryStream.Write(nNullCode, 0, nNullCode.Length);

            // nDesLen
            pkMemoryStream.WriteByte(nDescLen);

            // sMsg
            pkMemoryStream.Write(nNullMsg, 0, nNullMsg.Length);

            int nSize = Convert.ToInt32(pkHeader.Length + pkPopupMessage.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// Payload is the 4 bytes of nMinutes, in machine byte order.
        /// </summary>
        public int GSVGI_NotifyRequireShutDownPC(int nMinutes)
        {
            Protocol_VGI.VGI_HEADER pkShutDownPC = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkShutDownPC.nIDOM = 59;

            // Set Size
            pkShutDownPC.nSize = 4;

            byte[] pkHeader = Utils.StructToByte(pkShutDownPC);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            // nMinutes
            pkMemoryStream.Write(BitConverter.GetBytes(nMinutes), 0, 4);

            int nSize = Convert.ToInt32(pkHeader.Length + pkShutDownPC.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// Payload of 17 bytes: the nGUI byte, then four 4-byte ints in the order top, right,
        /// width, height.
        /// </summary>
        public int GSVGI_NotifyGuiOption(byte nGUI, int nTop, int nRight, int nWidth, int nHeight)
        {
            Protocol_VGI.VGI_HEADER pkGuiOption = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(32);

            // Set ID
            pkGuiOption.nIDOM = 60;

            // Set Size
            pkGuiOption.nSize = 17;

            byte[] pkHeader = Utils.StructToByte(pkGuiOption);
            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            pkMemoryStream.WriteByte(nGUI);
            pkMemoryStream.Write(BitConverter.GetBytes(nTop), 0, 4);
            pkMemoryStream.Write(BitConverter.GetBytes(nRight), 0, 4);
            pkMemoryStream.Write(BitConverter.GetBytes(nWidth), 0, 4);
            pkMemoryStream.Write(BitConverter.GetBytes(nHeight), 0, 4);

            int nSize = Convert.ToInt32(pkHeader.Length + pkGuiOption.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// Payload of 24 bytes: 4 (kV), 8 (mA), 8 (mAs), 4 (ms). Unlike NotifyDOSEValue, it has no
        /// mask byte.
        /// </summary>
        public int GSVGI_NotifyExposuredDoseValue(int nKV, double dMA, double dMAS, int nMS)
        {
            Protocol_VGI.VGI_HEADER pkExposuredDoseValue = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkExposuredDoseValue.nIDOM = 61;

            // Set Size
            pkExposuredDoseValue.nSize = 24;

            byte[] pkHeader = Utils.StructToByte(pkExposuredDoseValue);

            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            // nKV
            pkMemoryStream.Write(BitConverter.GetBytes(nKV), 0, 4);

            // dMA
            pkMemoryStream.Write(BitConverter.GetBytes(dMA), 0, 8);

            // dMAS
            pkMemoryStream.Write(BitConverter.GetBytes(dMAS), 0, 8);

            // nMS
            pkMemoryStream.Write(BitConverter.GetBytes(nMS), 0, 4);

            int nSize = Convert.ToInt32(pkHeader.Length + pkExposuredDoseValue.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        public int GSVGI_NotifyDefaultDoseValue(int kvp, double ma, double mas, double ms, double density, double backupAec, int aecValue)
        {
            Protocol_VGI.VGI_HEADER pkDefaultExposureDoseValue = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkDefaultExposureDoseValue.nIDOM = 258;

            // 48 = 4 (kvp) + five 8-byte doubles (ma, mas, ms, density, backupAec) + 4 (aecValue).
            pkDefaultExposureDoseValue.nSize = 48;

            byte[] pkHeader = Utils.StructToByte(pkDefaultExposureDoseValue);

            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            pkMemoryStream.Write(BitConverter.GetBytes(kvp), 0, 4);
            pkMemoryStream.Write(BitConverter.GetBytes(ma), 0, 8);
            pkMemoryStream.Write(BitConverter.GetBytes(mas), 0, 8);
            pkMemoryStream.Write(BitConverter.GetBytes(ms), 0, 8);
            pkMemoryStream.Write(BitConverter.GetBytes(density), 0, 8);
            pkMemoryStream.Write(BitConverter.GetBytes(backupAec), 0, 8);
            pkMemoryStream.Write(BitConverter.GetBytes(aecValue), 0, 4);

            int nSize = Convert.ToInt32(pkHeader.Length + pkDefaultExposureDoseValue.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// One-byte payload holding nBody.
        /// </summary>
        public int GSVGI_NotifyBodySize(byte nBody)
        {
            Protocol_VGI.VGI_HEADER pkBodySize = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkBodySize.nIDOM = 71;

            // Set Size
            pkBodySize.nSize = 1;

            byte[] pkHeader = Utils.StructToByte(pkBodySize);

            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            // Body
            pkMemoryStream.WriteByte(nBody);

            int nSize = Convert.ToInt32(pkHeader.Length + pkBodySize.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// Payload is the 4 bytes of nCM, in machine byte order.
        /// </summary>
        public int GSVGI_NotifyCMSize(int nCM)
        {
            Protocol_VGI.VGI_HEADER pkCMSize = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkCMSize.nIDOM = 72;

            // Set Size
            pkCMSize.nSize = 4;

            byte[] pkHeader = Utils.StructToByte(pkCMSize);

            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            // CM
            pkMemoryStream.Write(BitConverter.GetBytes(nCM), 0, 4);

            int nSize = Convert.ToInt32(pkHeader.Length + pkCMSize.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }

        /// <summary>
        /// One-byte payload holding nLock unchanged; the method does not check the value.
        /// </summary>
        public int GSVGI_NotifyLockSoftware(byte nLock)
        {
            Protocol_VGI.VGI_HEADER pkLockSoftware = Protocol_VGI.VGI_HEADER_INIT;

            // Construct Buffer
            MemoryStream pkMemoryStream = new MemoryStream(20);

            // Set ID
            pkLockSoftware.nIDOM = 73;

            // Set Size
            pkLockSoftware.nSize = 1;

            byte[] pkHeader = Utils.StructToByte(pkLockSoftware);

            pkMemoryStream.Write(pkHeader, 0, pkHeader.Length);

            // Lock is nLock=1
            pkMemoryStream.WriteByte(nLock);

            int nSize = Convert.ToInt32(pkHeader.Length + pkLockSoftware.nSize);

            return Convert.ToInt32(WriteData(pkMemoryStream.GetBuffer(), nSize));
        }
    }
}
