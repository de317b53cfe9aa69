// Stand-in for System.IO.Ports.SerialPort, compiled into the program only when it is not built on
// Windows: Mono's SerialPort can open no USB serial port here and never raises DataReceived.
// The port "COM<n>" is the TCP port n on this machine's loopback address, where the tester
// stand-in (stubs/TesterStandIn) listens; Open connects to it. While the port is open, one
// background thread raises DataReceived whenever bytes are waiting and a handler is attached.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace System.IO.Ports
{
    public class SerialPort
    {
        private readonly string portName;
        private TcpClient client;
        private NetworkStream stream;
        private Decoder decoder;
        private volatile bool isOpen;

        public SerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            this.portName = portName;
        }

        public Encoding Encoding { get; set; } = Encoding.ASCII;

        public int ReadTimeout { get; set; }

        public bool IsOpen
        {
            get { return isOpen; }
        }

        public event SerialDataReceivedEventHandler DataReceived;

        public event SerialErrorReceivedEventHandler ErrorReceived;

        public void Open()
        {
            int iPort;
            if (!portName.StartsWith("COM") || !Int32.TryParse(portName.Substring(3), out iPort))
                throw new IOException("The port '" + portName + "' does not exist.");
            try
            {
                client = new TcpClient();
                client.Connect(IPAddress.Loopback, iPort);
            }
            catch (SocketException ex)
            {
                throw new IOException("The port '" + portName + "' does not exist.", ex);
            }
            stream = client.GetStream();
            decoder = Encoding.GetDecoder();
            isOpen = true;
            Thread eventThread = new Thread(raiseDataReceived);
            eventThread.IsBackground = true;
            eventThread.Start();
        }

        public void Close()
        {
            if (!isOpen)
                return;
            isOpen = false;
            client.Close();
        }

        public void Write(string text)
        {
            byte[] bytes = Encoding.GetBytes(text);
            Write(bytes, 0, bytes.Length);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (!isOpen)
                throw new InvalidOperationException("The port is closed.");
            stream.Write(buffer, offset, count);
        }

        public string ReadExisting()
        {
            if (!isOpen)
                throw new InvalidOperationException("The port is closed.");
            StringBuilder text = new StringBuilder();
            byte[] buffer = new byte[4096];
            while (client.Available > 0)
            {
                int iRead = stream.Read(buffer, 0, Math.Min(buffer.Length, client.Available));
                char[] chars = new char[decoder.GetCharCount(buffer, 0, iRead)];
                decoder.GetChars(buffer, 0, iRead, chars, 0);
                text.Append(chars);
            }
            return text.ToString();
        }

        // Raises DataReceived one call after another until the port is closed, also from inside
        // a handler.
        private void raiseDataReceived()
        {
            try
            {
                while (isOpen)
                {
                    SerialDataReceivedEventHandler handler = DataReceived;
                    if (handler != null && client.Available > 0)
                        handler(this, null);
                    else
                        Thread.Sleep(10);
                }
            }
            catch (ObjectDisposedException)
            {
                // The port was closed while the thread looked at it.
            }
        }
    }
}
