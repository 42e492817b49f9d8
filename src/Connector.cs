/*
 * Keeps one TCP connection to a PTL gateway, turns label commands into framed byte messages, and
 * turns the gateway's incoming bytes back into events. The TCP callback appends received chunks to
 * a shared buffer. A background thread, started in the constructor, polls that buffer and cuts out
 * frames bounded by HEAD, a two-byte length and TAIL, then dispatches them by frame type. Response
 * frames go to per-command handlers that log unexpected result bytes, while JIT frames become
 * JobCompletedEvent and LabelErrorEvent calls. InitLabel should run before the label commands,
 * because they resolve label names through Gateway.Labels, which InitLabel fills.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using PTLUtils;
using common_agent;
using Microsoft.Extensions.Logging;
using TcpHelper;

namespace PTLConnector
{
    public class Connector : IConnector
    {
        /// <summary>
        /// The gateway object is shared with callers: GetCurGateway and GetAllGateway hand out this
        /// same instance, and InitLabel replaces the Labels table that the commands and GetLabel
        /// read.
        /// </summary>
        public PtlGateway Gateway { get; set; }

        public PtlGateway GetCurGateway()
        {
            return Gateway;
        }

        /// <summary>
        /// Both events are raised on the parser thread inside JitFrameHandle, so subscribers run
        /// there and no further frames are parsed until they return.
        /// </summary>
        public event JobCompleted JobCompletedEvent;
        public event LabelError LabelErrorEvent;

        /// <summary>
        /// Filled by the TCP receive callback and drained by the parser thread; every add, copy and
        /// remove goes under _MsgDataBufferLock.
        /// </summary>
        private List<byte> _MsgDataBuffer = new List<byte>();
        private object _MsgDataBufferLock = new object();

        #region Fields
        /// <summary>
        /// Frame delimiters: Prodata puts HEAD first and TAIL last in every outgoing frame, and the
        /// parser only accepts frames that start with HEAD and end with TAIL.
        /// </summary>
        private const byte HEAD = 0xAA;
        /// <summary>
        /// Two-digit uppercase hex format used when logging a single byte.
        /// </summary>
        private const string HFMT = "X2";
        /// <summary>
        /// 网关命令确认帧包含网关地址的位置
        /// </summary>
        private const int GATEWAYADDRINDEX = 3;
        /// <summary>
        /// 命令确认帧帧类型索引
        /// </summary>
        private const int FRAMETYPEINDEX = 7;
        /// <summary>
        /// 命令码索引
        /// </summary>
        private const int CONTROLCODEINDEX = 8;
        /// <summary>
        /// 命令执行结果，1成功，0未知命令，2初始化失败（执行初始化命令时返回）
        /// </summary>
        private const int CMDRESULTINDEX = 9;
        /// <summary>
        /// JIT确认帧中物料包含来源位置
        /// </summary>
        private const int ORIGININFOINDEX = 8;
        /// <summary>
        /// 初始化
        /// </summary>
        private const byte CMDCODEINIT = 0x01;
        /// <summary>
        /// 扫描网关
        /// </summary>
        private const byte CMDCODESCANGATEWAY = 0xFF;
        /// <summary>
        /// 下料命令
        /// </summary>
        private const byte CMDCODEDOWNMATERIAL = 0x03;
        /// <summary>
        /// LED命令
        /// </summary>
        private const byte CMDCODELED = 0x08;
        /// <summary>
        /// 蜂鸣器命令
        /// </summary>
        private const byte CMDCODEALARM = 0x09;
        /// <summary>
        /// JIT帧帧类型
        /// </summary>
        private const byte JITFRAMECODE = 0x02;
        /// <summary>
        /// 命令确认帧帧类型
        /// </summary>
        private const byte RESPONSEFRAMECODE = 0x01;
        /// <summary>
        /// 发送命令等待延时(毫秒)
        /// Each send call blocks this long after writing, so one command costs at least
        /// about 3.1 seconds of the caller's thread.
        /// </summary>
        private const int SENDDELAY = 3100;
        private const byte TAIL = 0x55;
        #endregion

        private TcpClientHelper _TcpClient;
        private Thread _HandleBufDataThread;
        /// <summary>
        /// A response handler gets the whole frame, head to tail; its result only chooses which
        /// debug message is logged.
        /// </summary>
        private delegate bool ResponseHandle(byte[] data);
        private bool _HandleBufDataThreadFlag = true;
        private ILogger _logger;

        /// <summary>
        /// Builds the handler table, the TCP helper and the parser thread at once, so the thread is
        /// already polling before Connect starts the helper; the logger is created with the
        /// PtlGateway category.
        /// </summary>
        public Connector(PtlGateway gateway, LogLevel level)
        {
            _logger = Logger.CreateLogger<PtlGateway>(level);
            Gateway = gateway;
            InitResource();
        }

        /// <summary>
        /// Maps the control code at CONTROLCODEINDEX of a response frame to its handler;
        /// CMDCODESCANGATEWAY has no entry, so such responses, like any other unlisted code, are
        /// only logged as unknown.
        /// </summary>
        private Dictionary<byte, ResponseHandle> ResHandleDic = new Dictionary<byte, ResponseHandle>();  //管理不同命令的命令确认帧的响应函数，减少冗余代码
        /// <summary>
        /// 初始化资源
        /// </summary>
        private void InitResource()
        {
            // Dictionary.Add throws on a duplicate key, so each command code can be registered
            // only once.
            ResHandleDic.Add(CMDCODEINIT, InitResHandle);
            ResHandleDic.Add(CMDCODEDOWNMATERIAL, JobResHandle);
            ResHandleDic.Add(CMDCODELED, LedResHandle);
            ResHandleDic.Add(CMDCODEALARM, AlarmResHandle);
            _TcpClient = new TcpClientHelper(Gateway.Ip, Gateway.Port, Gateway.Name);
            // Received chunks reach the parser only through this handler, which appends them to
            // _MsgDataBuffer.
            _TcpClient.RecDataEvent += _TcpClient_RecDataEvent;
            _HandleBufDataThread = new Thread(HandleBufData);
            // Background, so the thread does not keep the process alive once the foreground
            // threads end.
            _HandleBufDataThread.IsBackground = true;
            _HandleBufDataThread.Start();
        }

        /// <summary>
        /// Parser loop: every 10 ms it drops the bytes before the next HEAD and reads the length.
        /// It then waits for more bytes, drops a bad frame, or copies out a complete frame,
        /// dispatches it and removes it. The lock is held only for each short read, copy or
        /// removal, so new chunks can be appended while a frame is being handled.
        /// </summary>
        private void HandleBufData()
        {
            byte[] frameData = null;
            while (_HandleBufDataThreadFlag)
            {
                Thread.Sleep(10);
                if (_MsgDataBuffer.Count == 0)
                {
                    continue;
                }

                // Resynchronise: leading bytes that are not HEAD are removed one at a time; if the
                // buffer empties, firByte is set to HEAD only to end the inner loop, and the
                // length step below then sees too few bytes.
                byte firByte = 0;
                lock (_MsgDataBufferLock)
                {
                    firByte = _MsgDataBuffer[0];
                }

                //将消息头前面的字节删除
                while (firByte != HEAD && _MsgDataBuffer.Count > 0)
                {
                    _logger.LogDebug("The first byte-" + firByte.ToString(HFMT) + " in the buffer is not a message head");
                    lock (_MsgDataBufferLock)
                    {
                        _MsgDataBuffer.RemoveAt(0);
                        firByte = _MsgDataBuffer.Count > 0 ? _MsgDataBuffer[0] : HEAD;
                    }
                    _logger.LogDebug("The first byte in the buffer is removed");
                }

                // The length field is big-endian in bytes 1 and 2 and counts everything except
                // head and tail, so adding 2 gives the full frame size; for example 0x00 0x10
                // gives 18. With fewer than three bytes buffered, dataLen stays 0.
                int dataLen = 0;
                lock(_MsgDataBufferLock)
                {
                    if (_MsgDataBuffer.Count > 2)
                    { 
                        dataLen = (_MsgDataBuffer[1] << 8) + _MsgDataBuffer[2] + 2;
                    }
                }
                //判断数据长度
                if (dataLen < 11)
                {
                    // Eleven bytes is the smallest frame that reaches the result byte at
                    // CMDRESULTINDEX with a tail after it. A dataLen of 0 means the length is not
                    // readable yet, so nothing is removed and the loop waits. A positive but short
                    // length removes the head and the first length byte, so the next pass looks
                    // for a head from the byte after them.
                    _logger.LogDebug(
                        $"The length-{dataLen} on message or the label address is wrong");
                    //清空头到长度位置
                    if (dataLen > 0)
                    {
                        frameData = new byte[3];
                        lock (_MsgDataBufferLock)
                        {
                            Array.Copy(_MsgDataBuffer.ToArray(), 0, frameData, 0, 3);
                            _MsgDataBuffer.RemoveRange(0, 2);
                        }
                        _logger.LogDebug("data-" + Utils.ByteToString(frameData) + " is removed");
                    }
                    continue;
                }

                // Incomplete frame: nothing is removed, and the same head is examined again on a
                // later poll once more bytes have arrived.
                if (_MsgDataBuffer.Count >= dataLen)
                {
                    //判断数据尾
                    byte tail = 0;
                    lock(_MsgDataBufferLock)
                    {
                        tail = _MsgDataBuffer[dataLen - 1];
                    }
                    if (tail != TAIL)
                    {
                        // A frame whose byte at dataLen - 1 is not TAIL is dropped whole, using
                        // its declared length, so scanning resumes right after it.
                        _logger.LogDebug("data trail-" + Utils.ByteToString(tail) + " is error");

                        //清空头到长度位置
                        frameData = new byte[dataLen];
                        lock (_MsgDataBufferLock)
                        {
                            Array.Copy(_MsgDataBuffer.ToArray(), 0, frameData, 0, dataLen);
                            _MsgDataBuffer.RemoveRange(0, dataLen);
                        }
                        _logger.LogDebug("data-" + Utils.ByteToString(frameData) + " is removed");                        
                        continue;
                    }

                    //消息正常的数据帧
                    frameData = new byte[dataLen];
                    lock (_MsgDataBufferLock)
                    {
                        // Copied under the lock and handled outside it; the bytes stay in the
                        // buffer until the removal at the end of this branch.
                        Array.Copy(_MsgDataBuffer.ToArray(), 0, frameData, 0, dataLen);
                    }
                    _logger.LogDebug("get a frame data of normal-" + Utils.ByteToString(frameData));

                    // Frame type and control code follow the head, the two length bytes and the
                    // four gateway address bytes, at indices 7 and 8.
                    byte frameType = frameData[FRAMETYPEINDEX];
                    byte controlCode = frameData[CONTROLCODEINDEX];

                    if (frameType == RESPONSEFRAMECODE)
                    {
                        _logger.LogDebug("response frame");
                        // A response frame with no handler for its control code is logged and
                        // still removed below.
                        if (!ResHandleDic.TryGetValue(controlCode, out ResponseHandle resHandle))
                        {
                            _logger.LogDebug("unknown control code-" + Utils.ByteToString(controlCode));
                        }
                        else if (resHandle.Invoke(frameData))
                        {
                            _logger.LogDebug("handle response frame succeed");
                        }
                        else
                        {
                            _logger.LogDebug("handle response frame failed");
                        }
                    }
                    else if (frameType == JITFRAMECODE)
                    {
                        _logger.LogDebug("jit frame");
                        if (JitFrameHandle(frameData))
                        {
                            _logger.LogDebug("handle jit frame succeed");
                        }
                        else
                        {
                            _logger.LogDebug("handle jit frame failed");
                        }
                    }
                    else
                    {
                        _logger.LogDebug("unknown frame");
                    }

                    _logger.LogDebug("frame-" + Utils.ByteToString(frameData) + " have handled");
                    //清除帧内数据
                    lock (_MsgDataBufferLock)
                    {
                        // Removed after handling whatever the frame type or handler result, so an
                        // unknown or failed frame is not parsed again.
                        _MsgDataBuffer.RemoveRange(0, dataLen);
                    }
                    _logger.LogDebug("data-" + Utils.ByteToString(frameData) + " is removed");
                }
            }
        }

        /// <summary>
        /// Parses a JIT frame. Byte 8 selects the operation, and only 0x02 is decoded; byte 9 is
        /// the number of entries. Each entry is a 4-byte label address, a length byte, an info code
        /// and length - 2 bytes of user data. Material entries become Job objects and error entries
        /// mark labels, and both lists are raised as events after the loop. Returns false when an
        /// entry runs past the frame, but events are still raised for the entries read before it.
        /// </summary>
        private bool JitFrameHandle(byte[] data)
        {
            var operationCode = data[ORIGININFOINDEX];
            var index = 9;  //物料信息关键字索引起始位置
            List<Job> jobs = new List<Job>();
            List<PtlLabel> abnormalLabels = new List<PtlLabel>();
            bool result = true;
            switch (operationCode)
            {
                case 0x02:  //上料
                    {
                        if (index >= data.Length)
                        {
                            _logger.LogDebug($"gateway info-{Utils.ByteToString(data)}, frame too short");
                            return false;
                        }
                        var piCount = data[index];
                        index += 1;
                        //有几个拣选单元发生JIT信号
                        for (int i = 0; i < piCount; i++)
                        {
                            // Each entry needs its six fixed bytes (address, length, info code)
                            // present before any of them is read.
                            if (index + 6 > data.Length)
                            {
                                _logger.LogDebug($"gateway info-{Utils.ByteToString(data)}, frame too short");
                                result = false;
                                break;
                            }
                            byte[] pickingPlace = new byte[4];
                            Array.Copy(data, index, pickingPlace, 0, 4);
                            index += 4;
                            byte usrDataLen = data[index];
                            index += 1;
                            var usrInfoCode = data[index];
                            index += 1;
                            // The length byte counts itself and the info code, so user data is
                            // usrDataLen - 2 bytes; a value below 2, or one that runs past the
                            // frame, stops the loop.
                            if (usrDataLen < 2 || index + (usrDataLen - 2) > data.Length)
                            {
                                _logger.LogDebug($"gateway info-{Utils.ByteToString(data)}, wrong user data length-{usrDataLen}");
                                result = false;
                                break;
                            }
                            byte[] usrData = new byte[usrDataLen - 2];
                            Array.Copy(data, index, usrData, 0, usrData.Length);
                            index += usrData.Length;
                            //物料信息
                            if (usrInfoCode == 0x01)
                            {
                                _logger.LogDebug($"gateway info-{Utils.ByteToString(data)}, a material msg");
                                PtlLabel label = GetLabel(pickingPlace);
                                // Entries for an unknown address, or with fewer than three data
                                // bytes, are skipped; index has already moved past them, so the
                                // next entry stays aligned.
                                if (label == null || usrData.Length < 3)
                                {
                                    _logger.LogDebug($"gateway info-{Utils.ByteToString(data)}, unknown label or wrong material data");
                                    continue;
                                }
                                // Material data is an order byte followed by a big-endian 16-bit
                                // count: user data 02 01 2C gives JobOrder 2 and MaterialCount
                                // 300.
                                Job job = new Job()
                                {
                                    BaseLabelAddressStr = label.Name,
                                    BaseLabelAddress = pickingPlace,
                                    JobOrder = usrData[0],
                                    MaterialCount = (usrData[1] << 8) + usrData[2]
                                };
                                jobs.Add(job); 
                            }
                            //错误信息
                            else if (usrInfoCode == 0x0A)
                            {
                                _logger.LogDebug($"gateway info-{Utils.ByteToString(data)}, a error msg, error code :{usrData}");
                                PtlLabel label = GetLabel(pickingPlace);
                                if (label == null)
                                {
                                    _logger.LogDebug($"gateway info-{Utils.ByteToString(data)}, unknown label");
                                    continue;
                                }
                                // ErrorCode is set on the label object held in Gateway.Labels, so
                                // the value stays on that label for later readers.
                                label.ErrorCode = usrData;
                                abnormalLabels.Add(label);
                            }
                        }

                        if (jobs.Count > 0)
                        {
                            JobCompletedEvent?.Invoke(jobs);
                        }

                        if (abnormalLabels.Count > 0)
                        {
                            LabelErrorEvent?.Invoke(abnormalLabels);
                        }
                        break;
                    }
                case 0x01:  //下料
                    {
                        // Operation 0x01 is only logged, and the method still returns true.
                        _logger.LogDebug($"gateway info-{Utils.ByteToString(data)}, not handle");
                        break;
                    }
                default:
                    {
                        _logger.LogDebug("on handle JitFrameHandle,unknown origin byte-" + Utils.ByteToString(operationCode));
                        break;
                    }
            }

            return result;
        }

        /// <summary>
        /// 初始化回复帧的处理函数，命令确认帧增加自己的数据解析函数后，需要被引用到字典ResHandleDic中
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool InitResHandle(byte[] data)
        {
            // Always returns true. For result 0x00, when byte 10 is 0x02 or 0x04, byte 11 gives a
            // count of 4-byte gateway addresses starting at byte 12, which are collected as
            // strings into a local list. The loop stops early if the frame ends before a whole
            // address.
            var cmdResult = data[CMDRESULTINDEX];
            var label = data[10];
            List<string> gatewayAddrs = new List<string>();
            switch (cmdResult)
            {
                case 0x01:  //成功
                    {
                        break;
                    }
                case 0x00:  //未知命令
                    {
                        if ((label == 0x02 || label == 0x04) && data.Length > 11)
                        {
                            byte[] temp = new byte[4];
                            var num = data[11];
                            for (int i = 0; i < num && 12 + i * 4 + 4 <= data.Length; i++)
                            {                            
                                Array.Copy(data, 12 + i * 4, temp, 0, 4);
                                gatewayAddrs.Add(Utils.ByteToString(temp));
                            }
                        }
                        break;
                    }
                default:
                    {
                        _logger.LogDebug("on handle InitResHandle,unknown result byte-" + Utils.ByteToString(cmdResult));
                        break;
                    }
            }
            return true;
        }

        /// <summary>
        /// 上料命令回复帧的处理函数
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool JobResHandle(byte[] data)
        {
            // Result bytes 0x01 and 0x00 pass silently and any other value is logged; the handler
            // returns true either way, as LedResHandle and AlarmResHandle also do.
            var cmdResult = data[CMDRESULTINDEX];
            switch (cmdResult)
            {
                case 0x01:  //成功
                case 0x00:  //未知命令
                    {
                        break;
                    }
                default:
                    {
                        _logger.LogDebug("on handle JobResHandle,unknown result byte-" + Utils.ByteToString(cmdResult));
                        break;
                    }
            }
            return true;
        }

        /// <summary>
        /// LED控制命令回复帧的处理函数
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool LedResHandle(byte[] data)
        {
            var cmdResult = data[CMDRESULTINDEX];
            switch (cmdResult)
            {
                case 0x01:  //成功
                case 0x00:  //未知命令
                    {
                        break;
                    }
                default:
                    {
                        _logger.LogDebug("on handle LedResHandle,unknown result byte-" + Utils.ByteToString(cmdResult));
                        break;
                    }
            }
            return true;
        }

        /// <summary>
        /// 蜂鸣器命令回复帧的处理函数
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool AlarmResHandle(byte[] data)
        {
            var cmdResult = data[CMDRESULTINDEX];
            switch (cmdResult)
            {
                case 0x01:  //成功
                case 0x00:  //未知命令
                    {
                        break;
                    }
                default:
                    {
                        _logger.LogDebug("on handle AlarmResHandle,unknown result byte-" + Utils.ByteToString(cmdResult));
                        break;
                    }
            }
            return true;
        }

        /// <summary>
        /// Runs on whichever thread the TCP helper raises its event on; it only appends, leaving
        /// all framing to HandleBufData.
        /// </summary>
        private void _TcpClient_RecDataEvent(byte[] d)
        {
            lock (_MsgDataBufferLock)
            {
                _MsgDataBuffer.AddRange(d);
            }
        }

        /// <summary>
        /// Starts the TCP helper on the thread pool; the task yields an Errors holding the helper's
        /// error message, or null on success.
        /// </summary>
        public System.Threading.Tasks.Task<Errors> Connect()
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                var err = _TcpClient.Start();
                if (err != null)
                {
                    return new Errors(err.Message);

                }
                return null;
            });
        }

        /// <summary>
        /// Returns null on success; any exception thrown while stopping the helper comes back as an
        /// Errors with its message. The parser thread and the buffer are left as they are.
        /// </summary>
        public Errors Disconnect()
        {
            Errors errors = null;
            try
            {
                _TcpClient.Stop();
            }
            catch (Exception e)
            {
                errors = new Errors(e.Message);
            }

            return errors;
        }

        /// <summary>
        /// Builds an init frame from two length placeholders, the gateway's four IP bytes,
        /// CMDCODEINIT, a label count and each label's address, then installs the labels in
        /// Gateway.Labels. With two 4-byte addresses the body is 16 bytes, and Prodata makes it an
        /// 18-byte frame. Returns an Errors only when the gateway IP is empty; other failures
        /// throw.
        /// </summary>
        public Errors InitLabel(List<PtlLabel> labels)
        {
            Dictionary<string, PtlLabel> labelDics = new Dictionary<string, PtlLabel>(StringComparer.OrdinalIgnoreCase);
            List<byte> initData = new List<byte>();
            byte[] gwAddr = Gateway.GetIpAddress();
            if (gwAddr == null) return new Errors("Gateway IP not found");
            //初始化下（补齐框架）
            initData.Add(0x00);
            initData.Add(0x00);
            initData.AddRange(gwAddr);
            initData.Add(CMDCODEINIT);
            // Convert.ToByte throws OverflowException for more than 255 labels.
            initData.Add(Convert.ToByte(labels.Count));
            for (int i = 0; i < labels.Count; i++)
            {
                initData.AddRange(labels[i].Address);
                // Keyed by the trimmed Name without regard to case; a duplicate name makes
                // Dictionary.Add throw before anything is sent.
                labelDics.Add(labels[i].Name.Trim(), labels[i]);
            }
            // The table is replaced before the gateway replies, so label lookups use the new set
            // even if the init command fails on the gateway.
            Gateway.Labels = labelDics;
            _TcpClient.SendMessage(Prodata(initData));
            Thread.Sleep(SENDDELAY);
            return null;
        }

        /// <summary>
        /// Always a one-element list holding the connector's own gateway.
        /// </summary>
        public List<PtlGateway> GetAllGateway()
        {
            return new List<PtlGateway> { Gateway };
        }

        /// <summary>
        /// Sends a download-material command for one label. The frame holds count byte 0x01, the
        /// label's address, a data length of three bytes per job and data type 0x01, then for each
        /// job an order byte and a big-endian 16-bit material count. Returns an Errors for an empty
        /// gateway IP or an unknown label name, otherwise null after the send delay.
        /// </summary>
        public Errors SetMaterial(string labelName, List<Job> jobs)
        {
            // Trimmed to match the trimmed keys that InitLabel stores; the dictionary ignores
            // case.
            labelName = labelName.Trim();
            List<byte> data = new List<byte>();
            byte[] gatewayAddr = Gateway.GetIpAddress();
            if (gatewayAddr == null) return new Errors("Gateway IP not found");

            data.Add(0x00);
            data.Add(0x00);
            data.AddRange(gatewayAddr);
            data.Add(CMDCODEDOWNMATERIAL);
            data.Add(0x01);
            if (Gateway.Labels.ContainsKey(labelName))
            {
                PtlLabel jobLabelAddr = Gateway.Labels[labelName];
                data.AddRange(jobLabelAddr.Address);
            }
            else
            {
                return new Errors("Label not found: " + labelName);
            }

            //数据长度
            data.Add(Convert.ToByte(0x03 * jobs.Count));
            // Follows the length byte, which is 3 * jobs.Count and so overflows Convert.ToByte
            // beyond 85 jobs; a JobOrder above 255 overflows as well.
            data.Add(0x01);
            for (int i = 0; i < jobs.Count; i++)
            {
                data.Add(Convert.ToByte(jobs[i].JobOrder));
                // Only the low 16 bits of MaterialCount are sent, high byte first, so 300 becomes
                // 01 2C.
                data.Add(Convert.ToByte((jobs[i].MaterialCount & 0xFF00) >> 8));
                data.Add(Convert.ToByte(jobs[i].MaterialCount & 0xFF));
            }
            _TcpClient.SendMessage(Prodata(data));
            Thread.Sleep(SENDDELAY);
            return null;
        }

        /// <summary>
        /// Sends an LED command to one label: data length 0x02, then 0x00, the light number and the
        /// status byte. Values outside 0 to 255 make Convert.ToByte throw. Returns an Errors for an
        /// empty gateway IP or an unknown label, otherwise null after the send delay.
        /// </summary>
        public Errors LedControl(string labelName, int lightOrder, int status)
        {
            labelName = labelName.Trim();
            List<byte> data = new List<byte>();
            byte[] gatewayAddr = Gateway.GetIpAddress();
            if (gatewayAddr == null) return new Errors("Gateway IP not found");

            data.Add(0x00);
            data.Add(0x00);
            data.AddRange(gatewayAddr);
            data.Add(CMDCODELED);
            data.Add(0x01);
            if (Gateway.Labels.ContainsKey(labelName))
            {
                PtlLabel labelAddr = Gateway.Labels[labelName];
                data.AddRange(labelAddr.Address);
            }
            else
            {
                return new Errors("Label not found: " + labelName);
            }

            data.Add(0x02);
            //发送帧中指定灯号是从0开始递增的
            data.Add(0x00);
            data.Add(Convert.ToByte(lightOrder));
            data.Add(Convert.ToByte(status));

            _TcpClient.SendMessage(Prodata(data));
            Thread.Sleep(SENDDELAY);
            return null;
        }

        /// <summary>
        /// Same layout as LedControl but with the alarm command code and a light number fixed at 0,
        /// so only the status byte varies.
        /// </summary>
        public Errors AlarmControl(string labelName, int status)
        {
            labelName = labelName.Trim();
            List<byte> data = new List<byte>();
            byte[] gatewayAddr = Gateway.GetIpAddress();
            if (gatewayAddr == null) return new Errors("Gateway IP not found");

            data.Add(0x00);
            data.Add(0x00);
            data.AddRange(gatewayAddr);
            data.Add(CMDCODEALARM);
            data.Add(0x01);
            if (Gateway.Labels.ContainsKey(labelName))
            {
                PtlLabel labelAddr = Gateway.Labels[labelName];
                data.AddRange(labelAddr.Address);
            }
            else
            {
                return new Errors("Label not found: " + labelName);
            }

            data.Add(0x02);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(Convert.ToByte(status));

            _TcpClient.SendMessage(Prodata(data));
            Thread.Sleep(SENDDELAY);
            return null;
        }

        /// <summary>
        /// Reuses the download-material command code with data type 0x03. Each job adds its order
        /// byte and the six display codes from GetDataToShow, seven bytes in all, so 37 or more
        /// jobs overflow the length byte. Every job needs DataToShow set.
        /// </summary>
        public Errors ShowControl(string labelName, List<Job> jobs)
        {
            labelName = labelName.Trim();
            List<byte> data = new List<byte>();
            byte[] gatewayAddr = Gateway.GetIpAddress();
            if (gatewayAddr == null) return new Errors("Gateway IP not found");

            data.Add(0x00);
            data.Add(0x00);
            data.AddRange(gatewayAddr);
            data.Add(CMDCODEDOWNMATERIAL);
            data.Add(0x01);
            if (Gateway.Labels.ContainsKey(labelName))
            {
                PtlLabel labelAddr = Gateway.Labels[labelName];
                data.AddRange(labelAddr.Address);
            }
            else
            {
                return new Errors("Label not found: " + labelName);
            }

            data.Add(Convert.ToByte(0x07 * jobs.Count));
            data.Add(0x03);
            foreach (var job in jobs)
            {
                data.Add(Convert.ToByte(job.JobOrder));
                data.AddRange(job.GetDataToShow());
            }

            _TcpClient.SendMessage(Prodata(data));
            Thread.Sleep(SENDDELAY);
            return null;
        }

        /// <summary>
        /// Frames a command body in place, so the caller's list is changed. It inserts HEAD,
        /// appends TAIL and writes the size minus 2 into the two placeholder bytes the callers put
        /// first, high byte first. A 16-byte body becomes 18 bytes with length bytes 00 10, which
        /// the parser turns back into 18.
        /// </summary>
        private byte[] Prodata(List<byte> data)
        {
            data.Insert(0, HEAD);
            data.Add(TAIL);
            data[1] = Convert.ToByte(((data.Count - 2) & 0xFF00) >> 8);
            data[2] = Convert.ToByte((data.Count - 2) & 0xFF);
            return data.ToArray();
        }

        /// <summary>
        /// 获取字典中对应的值
        /// </summary>
        /// <param name="addr"></param>
        /// <returns></returns>
        private PtlLabel GetLabel(byte[] addr)
        {
            // Linear scan of Gateway.Labels that compares only the first four address bytes and
            // returns the first match, or null; every stored address needs at least four bytes.
            foreach (var kvp in Gateway.Labels)
            {
                if (addr[0] == kvp.Value.Address[0]
                    && addr[1] == kvp.Value.Address[1]
                    && addr[2] == kvp.Value.Address[2]
                    && addr[3] == kvp.Value.Address[3])
                {
                    return kvp.Value;
                }
            }
            return null;
        }
    }
}
