// Stand-in concentrator: not a real device, only a plain TCP client that plays one against the
// master station. Arguments: host, port, then one or more frames as hex text.
using System;
using System.Net.Sockets;
using System.Threading;
using ToolKitlib;

namespace Concentrator
{
    class Program
    {
        static void Main(string[] args)
        {
            using (var client = new TcpClient(args[0], int.Parse(args[1])))
            {
                NetworkStream stream = client.GetStream();
                for (int i = 2; i < args.Length; i++)
                {
                    stream.Write(args[i].hexStringToByteArray());
                    // The master station treats each read as one frame and sleeps 1 s after a
                    // login reply, so frames are sent a little over a second apart.
                    Thread.Sleep(1200);
                    while (client.Available > 0)
                    {
                        byte[] buffer = new byte[1024];
                        int length = stream.Read(buffer);
                        Console.WriteLine(string.Format("回复报文:{0}", buffer.byteArrayToHexString(length)));
                    }
                }
            }
        }
    }
}
