/*
 * Runs a TCP server that takes connections from meter devices, checks a one-byte additive checksum
 * on each frame received, answers one fixed login frame with a fixed reply and prints the decoded
 * header fields of every other frame to the console. Main sets up log4net, then init binds the
 * listener and starts the accept loop on a task. Each accepted socket is registered in the shared
 * idOnLine and OnLineDic collections under a lock and gets its own receive task, which unregisters
 * it when the peer closes or a receive throws. The logger must be assigned before init, because
 * init's failure path and every task log through it.
 */
using log4net;
using log4net.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ToolKitlib;

namespace DianBiao
{
    class Dianbiao
    {
        /// <summary>
        /// Assigned in Main before init runs; any log.Info before that assignment would throw
        /// NullReferenceException.
        /// </summary>
        static ILog log;
        /// <summary>
        /// Read again on every access, so the DIANBIAO_IP environment variable overrides the
        /// default address; the port is fixed at 6800.
        /// </summary>
        private static string IP { get => Environment.GetEnvironmentVariable("DIANBIAO_IP") ?? "172.16.1.49"; }
        private static int Port { get => 6800; }
        /// <summary>
        /// Login frame expected from a device, compared byte for byte in ReceiveMsg; its length of
        /// 20 also serves as the minimum accepted frame length.
        /// </summary>
        static byte[] longinBytes = { 0x68, 0x32, 0x00, 0x32, 0x00, 0x68, 0xC9, 0x59, 0x04, 0x01, 0x00, 0x00, 0x02, 0x70, 0x00, 0x00, 0x01, 0x00, 0x9A, 0x16};
        /// <summary>
        /// Reply sent back for a login frame; its bytes 6 through 17 sum to 0x0CA, so its checksum
        /// byte is 0xCA.
        /// </summary>
        static byte[] longinReturn = { 0x68, 0x32, 0x00, 0x32, 0x00, 0x68, 0x0B, 0x59, 0x04, 0x01, 0x00, 0x00, 0x00, 0x60, 0x00, 0x00, 0x01, 0x00, 0xCA, 0x16 };
        //电表连接报文
        /*68 32 00 32 00 68 C9 59 04 01 00 00 02 70 00 00 01 00 9A 16
        68 32 00 32 00 68 0B 59 04 01 00 00 00 60 00 00 01 00 CA 16*/

        /// <summary>
        /// 在线的电表列表
        /// </summary>
        public static List<string> idOnLine = new List<string>();
        /// <summary>
        /// Keyed by the same id as idOnLine. addOnLine always changes both together, under a lock
        /// on OnLineDic.
        /// </summary>
        public static Dictionary<string, Socket> OnLineDic = new Dictionary<string, Socket>();
        /// <summary>
        /// 读数据时间间隔
        /// </summary>
        public static int loopTime = 10;
        //编码类（用来字符串转byte 或者 byte转字符串）
        public static Encoding encoding = Encoding.Default;

        ///socket类，服务端用来监听，在下面的方法中初始化
        public static Socket serverSocket;


        static void Main(string[] args)
        {
            XmlConfigurator.Configure();                    //加载log4net日志记录的配置
            log = LogManager.GetLogger("loginfo");
            init();//服务端初始化

            // Keeps the process alive, since accepting and receiving run on thread-pool tasks; the
            // loopTime-second sleep happens only while at least one client is registered.
            while (true)
            {
                if (OnLineDic.Count == 0)
                    continue;
                Thread.Sleep(1000 * loopTime);
            }
        }

        ///<summary>
        /// 上位机初始化
        /// </summary>
        public static void init()
        {
            try
            {
                // Any failure here, such as an unparsable IP or a port already in use, is logged
                // and ends the process with exit code 1.
                serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Parse(IP), Port);
                serverSocket.Bind(ipEndPoint);
                serverSocket.Listen(1000);
                Task.Run(() => { ListenConnection(); });

            }
            catch (Exception ex)
            {
                log.Info(string.Format("服务器初始化异常:{0}", ex.Message));
                Environment.Exit(1);
            }

        }
        ///<summary>
        /// 监听客户端连接
        /// </summary>
        private static void ListenConnection()
        {
            while (true)
            {
                //等待客户端连接
                Socket clientSocket = serverSocket.Accept();
                // The key is the remote "address:port" text, so two connections from the same
                // address get separate entries; ReceiveMsg rebuilds the same text when it removes
                // the client.
                string id = clientSocket.RemoteEndPoint.ToString();
                addOnLine(id, clientSocket, true);
                log.Info(string.Format("{0}上线了", clientSocket.RemoteEndPoint.ToString()));
                //启动接受消息的任务
                Task.Run(() => ReceiveMsg(clientSocket));



            }
        }

        //接受消息
        private static void ReceiveMsg(Socket clientSocket)
        {
            while (true)
            {
                // A fresh 1024-byte buffer per pass; the bytes returned by one Receive are handled
                // as exactly one frame.
                byte[] buffer = new byte[1024];
                int length = -1;
                try
                {
                    length = clientSocket.Receive(buffer);//阻塞的
                }
                catch (Exception)
                {
                    addOnLine(clientSocket.RemoteEndPoint.ToString(), clientSocket, false);
                    log.Info(string.Format("{0}下线了", clientSocket.RemoteEndPoint.ToString()));
                    break;
                }
                // A zero-byte receive means the peer closed the connection in an orderly way.
                if (length == 0)//表示客户端下线
                {
                    addOnLine(clientSocket.RemoteEndPoint.ToString(), clientSocket, false);
                    log.Info(string.Format("{0}下线了", clientSocket.RemoteEndPoint.ToString()));
                    break;
                }
                if (length > 0)
                {
                    // The bytes go to hex text for the log and are then parsed back, with spaces
                    // removed, into the frame that gets checked.
                    string msg = buffer.byteArrayToHexString(length);
                    log.Info(string.Format("接收报文:{0}", msg));
                    //CRC校验
                    string HexString = msg.Replace(" ", "");
                    byte[] frame = HexString.hexStringToByteArray();
                    // Requiring at least 20 bytes guarantees that indices 0 through 19, which
                    // analysis reads, exist.
                    if (frame.Length < longinBytes.Length)
                    {
                        log.Info(string.Format("报文长度不足：{0}", frame.Length));
                        continue;
                    }
                    // The checksum byte is second to last, before the end byte. For the login
                    // frame, bytes 6 to 17 sum to 410 (0x19A), whose low byte 0x9A matches
                    // frame[18].
                    int lastIndex = frame.Length - 1 - 2;
                    int sum = 0;//累加和
                    for (int i = 6; i <= lastIndex; i++)//对68～R帧的所有字节八位组数值进行二进制算术加
                    {
                        sum += frame[i];
                    }
                    string checkCode = (sum & 0xff).ToString("X2");//取累加和的低 8 位   集中器产生的校验为16进制字符串
                    //如果checkCode中abcdef都转化为小写字母的话，我们需要上面代码返回的结果全是大写字母
                    if (checkCode.ToUpper() != frame[lastIndex + 1].ToString("X2"))
                    {
                        log.Info(string.Format("CRC校验错误：{0}", checkCode));
                        continue;
                    }
                    //判断是否为登录报文
                    if (frame.SequenceEqual(longinBytes))
                    {
                        // A failed send does not throw: the next Receive reports the lost connection
                        // and takes the client offline.
                        clientSocket.Send(longinReturn, 0, longinReturn.Length, SocketFlags.None, out _);
                        // Login frames are answered and never passed to analysis.
                        Thread.Sleep(1000);
                        continue;
                    }
                    analysis(frame);

                }
            }
            clientSocket.Close();
        }
        ///<summary>
        /// 添加或下线一个客户端
        /// </summary>
        private static void addOnLine(string clientIp, Socket clientSocket, bool isAdd)
        {
            try
            {
                // Both collections change together under one lock. A duplicate id makes
                // Dictionary.Add throw, which is logged here; removing an absent id just returns
                // false.
                lock (OnLineDic)
                {
                    if (isAdd)
                    {
                        idOnLine.Add(clientIp);
                        OnLineDic.Add(clientIp, clientSocket);
                    }
                    else
                    {
                        idOnLine.Remove(clientIp);
                        OnLineDic.Remove(clientIp);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Info(string.Format("更新在线用户异常:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Decodes header fields at fixed offsets of a frame that passed the checksum and prints
        /// them. All reads stay below index 20 except the time label, which checks the length
        /// first.
        /// </summary>
        static void analysis(byte[] frame)
        {
            Console.WriteLine();
            //协议标识与长度解析
            int protocol = frame[1] & 0b_11;
            // The first length byte carries the protocol in its low two bits. For the login frame,
            // 0x32 gives protocol 2 and length 0x32 >> 2 = 12, which equals the 12 bytes from
            // index 6 to 17.
            int length = ((frame[2] << 8) | frame[1]) >> 2;
            Console.WriteLine(string.Format("协议：{0}\n长度:{1}", protocol, length));
            //控制域解析
            object DIR = frame[6] & 0b_1000_0000;
            // Each flag is masked, written as an 8-digit binary string and read back as the
            // character at that bit's position, giving '0' or '1'; for 0xC9 both DIR and PRM are
            // '1'.
            DIR = Convert.ToString((int)DIR, 2).PadLeft(8, '0')[0];  //帧传送方向位
            object PRM = frame[6] & 0b_0100_0000;//启动标志
            PRM = Convert.ToString((int)PRM, 2).PadLeft(8, '0')[1];
            object D5 = frame[6] & 0b_0010_0000;//备用
            D5 = Convert.ToString((int)D5, 2).PadLeft(8, '0')[2];
            object D4 = frame[6] & 0b_0010_0000;//备用
            D4 = Convert.ToString((int)D4, 2).PadLeft(8, '0')[2];
            object D3 = frame[6] & 0b_0001_0000;//备用
            D3 = Convert.ToString((int)D3, 2).PadLeft(8, '0')[3];
            // The low four bits of the control byte; for 0xC9 this is 9.
            int _功能码 = frame[6] & 0b_0000_1111;
            Console.WriteLine(string.Format("DIR:{0}\nPRM:{1}\n功能码:{2}",DIR,PRM,_功能码));
            //地址域解析
            object _地址域_A1 = (frame[7] & 0b_1111) + ((frame[7] >> 4) * 10) + ((frame[8] & 0b_1111) * 100) + ((frame[8] >> 4) * 1000);
            // A1 is read as four BCD digits, low nibble of frame[7] first. For 0x59 0x04 this
            // gives 9 + 50 + 400 = 459, padded to "0459".
            _地址域_A1 = _地址域_A1.ToString().PadLeft(4,'0');//省地市代码
            // A2 is a plain binary little-endian value; 0x01 0x00 gives "0001".
            object _地址域_A2 = (frame[10] << 8) + frame[9];
            _地址域_A2 = _地址域_A2.ToString().PadLeft(4, '0');
            object _地址域_A3 = frame[11].ToString().PadLeft(2,'0');
            // Only bit 0 of frame[11] is kept, so A3_ is always 0 or 1 and the default branch is
            // never taken.
            var A3_ = int.Parse(_地址域_A3.ToString()) & 0b_00000001;
            switch (A3_)//A3_=0,表示终端地址为单地址，为1，表示为组地址
            {
                
                case (int)A3Type.终端地址为单地址:
                    _地址域_A3 = (A3Type)A3_;
                    break;
                case (int)A3Type.终端地址为组地址:
                    _地址域_A3 = (A3Type)A3_;
                    break;
                default:
                    break;
            }
            // The remaining seven bits of frame[11] form MSA.
            var MSA = frame[11] >> 1;//主站地址
            Console.WriteLine(string.Format("行政区划码A1:{0}\n终端地址A2:{1}\n主站地址和组地址标志A3:{2}\nMSA:{3}", _地址域_A1, _地址域_A2, _地址域_A3, MSA));
            //应用层解析
            //AFN
            var AFN = ToolKit.byteArrayToHexString(new byte[] { frame[12] },false);
            //Tp
            object TpV = frame[13] & 0b_1000_0000;
            TpV = Convert.ToString((int)TpV, 2).PadLeft(8, '0')[0];
            //帧起始时间有效位
            object FIR = frame[13] & 0b_0100_0000;
            FIR = Convert.ToString((int)FIR, 2).PadLeft(8, '0')[1];
            //终止时间有效位
            object FIN = frame[13] & 0b_0010_0000;
            FIN = Convert.ToString((int)FIN, 2).PadLeft(8, '0')[2];
            //请求集中器应答标志
            object CON = frame[13] & 0b_0001_0000;
            CON = Convert.ToString((int)CON, 2).PadLeft(8, '0')[3];
            //信息类组序号
             var PFC = frame[13] & 0b_0000_1111;
            //Pn PW
            dynamic P0 = Convert.ToString(frame[14], 2);
            // P0 is the bit length of frame[14], the position of its highest set bit plus one, so
            // 0x01 gives 1 and 0x80 gives 8; both 0 and 0xFF give 0.
            if (P0 == "0")
                P0 = 0;
            else if (frame[14] == 0xff)
                P0 = 0;
            else
                P0 = P0.ToString().Length;
            int Pm = frame[15];
            var Pn = 0;
            // Pairs 00 00 and FF 00 both yield Pn 0. Otherwise, for example, frame[14] = 0x01 and
            // frame[15] = 0x01 give (1 - 1) * 8 + 1 = 1.
            if (frame[14] == 0 && frame[15] == 0)
                Pn = 0;
            else if (frame[14] == 0xff && frame[15] == 0)
                Pn = 0;
            else
                Pn = (Pm - 1) * 8 + P0;

            //Fx
            dynamic F0 = Convert.ToString(frame[16], 2);
            // F0 uses the same bit-length rule on frame[16], but F uses Fm * 8 with no minus one,
            // so 0x01 0x00 gives F = 1.
            if (F0 == "0")
                F0 = 0;
            else
                F0 = F0.ToString().Length;
            //m
            int Fm = frame[17];
            int F = Fm * 8 + F0;
            Console.WriteLine(string.Format("AFN：{0}\nTpV:{1}\nFIR:{2}\nFIN:{3}\nCON:{4}\nPn:{5}\nF:{6}", AFN,TpV,FIR,FIN,CON,Pn,F));

            // TpV holds the character '1' or '0'. The three bytes are printed as unpadded
            // lowercase hex, so 0x05 appears as "5", with frame[20] under the 年 label.
            if (TpV.ToString() == "1" && frame.Length > 20)//启动了时间标签
            {
                //转换成hex
                var Td_h = Convert.ToString(frame[20], 16);
                var Td_m = Convert.ToString(frame[19], 16);
                var Td_d = Convert.ToString(frame[18], 16);
                var time = $"{Td_h}年{Td_m}月{Td_d}日";
                Console.WriteLine(string.Format("Td_d:{0}",time));
            }

        }

        enum FIRFINType:int
        {
            中间帧 = 0,
            结束帧 = 1,
            第1帧 = 10,
            单帧 = 11
        }
        enum TPVType:int
        {
            无时间标签 = 0x0,
            有时间标签 = 0x1
        }
        enum CONType:int
        {
            无需确认 = 0x0,
            需确认 = 0x1
        }
        /// <summary>
        /// Gives names to the 0 and 1 values of the low bit of frame[11], as used by the switch in
        /// analysis.
        /// </summary>
        enum A3Type:int
        {
            终端地址为单地址 = 0x0,
            终端地址为组地址 = 0x1
        }
    }
}
