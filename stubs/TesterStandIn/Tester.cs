// Stand-in for the BT1100HD tester on its USB serial link, which doesn't exist here. It listens
// on the loopback address and lists itself as the one Plug and Play entity of the WMI stand-in
// (stubs/WindowsHost), as the port COM<tcp port>, which the serial-port stand-in connects to.
// It serves one connection at a time and keeps its records and mode across connections.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TesterStandIn
{
    public class Tester
    {
        public const string DEFAULT_IDENTIFICATION = "BT1100HD1022390130253409A1SN0000000001_V1.00";
        const int SECTOR_LENGTH = 4096;

        // One stored test record a line, as the tester sends it.
        public readonly List<string> Records;
        public readonly string Identification;
        public int FlashBytesReceived { get; private set; }
        public bool FlashChecksumMatched { get; private set; }

        readonly string pnpListPath;
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        Thread serveThread;
        TcpClient client;
        bool isFlashMode;

        public Tester(IEnumerable<string> records, string identification = DEFAULT_IDENTIFICATION)
        {
            Records = records.ToList();
            Identification = identification;
            pnpListPath = Environment.GetEnvironmentVariable("PNP_ENTITY_LIST");
            if (String.IsNullOrEmpty(pnpListPath))
                pnpListPath = Path.Combine(Path.GetTempPath(), "pnp-entities.txt");
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            listener.Start();
            string sProductCode = Identification.Split('_')[0];
            string sSerial = sProductCode.Substring(Math.Max(0, sProductCode.Length - 12));
            File.WriteAllText(pnpListPath, "USB\\VID_4353&PID_05C0\\" + sSerial + "|USB Serial Device (COM" + Port + ")" + Environment.NewLine);
            serveThread = new Thread(serve);
            serveThread.IsBackground = true;
            serveThread.Start();
        }

        public void Stop()
        {
            listener.Stop();
            if (client != null)
                client.Close();
            serveThread.Join();
            File.Delete(pnpListPath);
        }

        void serve()
        {
            try
            {
                while (true)
                {
                    using (client = listener.AcceptTcpClient())
                    {
                        serveConnection(client.GetStream());
                    }
                }
            }
            catch (SocketException)
            {
                // Stop closed the listener.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        void serveConnection(NetworkStream stream)
        {
            StringBuilder command = new StringBuilder();
            try
            {
                int iByte;
                while ((iByte = stream.ReadByte()) >= 0)
                {
                    command.Append((char)iByte);
                    string sCommand = command.ToString();
                    if (!isFlashMode && sCommand.EndsWith("\r"))
                        answerTesterCommand(stream, sCommand);
                    else if (isFlashMode && sCommand == "z")
                        answer(stream, sCommand, "z@");
                    else if (isFlashMode && sCommand.EndsWith("@"))
                        receiveFlash(stream, sCommand);
                    else
                        continue;
                    command.Clear();
                }
            }
            catch (IOException)
            {
                // The program closed the port.
            }
        }

        void answerTesterCommand(NetworkStream stream, string sCommand)
        {
            switch (sCommand)
            {
                case "zf\r":
                    answer(stream, sCommand, "zf" + Identification + "\r");
                    break;
                case "r^\r":
                    answer(stream, sCommand, "r^" + Records.Count + "\r");
                    // A record at a time, as the serial link delivers them.
                    foreach (string sRecord in Records)
                    {
                        Thread.Sleep(50);
                        write(stream, sRecord + "\r");
                    }
                    break;
                case "call\r":
                    Records.Clear();
                    answer(stream, sCommand, "call\r");
                    break;
                case "d^\r":
                    isFlashMode = true;
                    answer(stream, sCommand, "");
                    break;
                default:
                    answer(stream, sCommand, "");
                    break;
            }
        }

        // "rf,0,<length in hex>,<checksum in hex>@", then the image, acknowledged every 4096 bytes.
        void receiveFlash(NetworkStream stream, string sCommand)
        {
            string[] fields = sCommand.TrimEnd('@').Split(',');
            if (fields[0] != "rf" || fields.Length != 4)
            {
                answer(stream, sCommand, "");
                return;
            }
            int iLength = Convert.ToInt32(fields[2], 16);
            answer(stream, sCommand, "rf@");
            byte[] image = new byte[iLength];
            int iReceived = 0;
            while (iReceived < iLength)
            {
                int iRead = stream.Read(image, iReceived, Math.Min(SECTOR_LENGTH - iReceived % SECTOR_LENGTH, iLength - iReceived));
                if (iRead == 0)
                    throw new IOException("The connection closed during the update.");
                iReceived += iRead;
                if (iReceived % SECTOR_LENGTH == 0 && iReceived < iLength)
                    write(stream, "rs@");
            }
            FlashChecksumMatched = checksum(image).Equals(fields[3], StringComparison.OrdinalIgnoreCase);
            FlashBytesReceived = iReceived;
            Console.WriteLine("flash: received " + iReceived + " bytes, checksum " + (FlashChecksumMatched ? "matched" : "differs"));
            isFlashMode = false;
            write(stream, FlashChecksumMatched ? "rs@" : "rc@");
        }

        // The XOR of the 4-byte words, byte-reversed, in hex.
        static string checksum(byte[] image)
        {
            byte[] xor = new byte[4];
            for (int index = 0; index + 3 < image.Length; index += 4)
                for (int b = 0; b < 4; b++)
                    xor[b] ^= image[index + b];
            Array.Reverse(xor);
            return BitConverter.ToString(xor).Replace("-", "");
        }

        static void answer(NetworkStream stream, string sCommand, string sAnswer)
        {
            Console.WriteLine("got " + printable(sCommand) + ", answered " + printable(sAnswer));
            write(stream, sAnswer);
        }

        static void write(NetworkStream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        static string printable(string text)
        {
            return text.Length == 0 ? "nothing" : text.Replace("\r", "\\r");
        }
    }
}
