/*
 * Asks a connected adapter for its firmware version over its serial port. The constructor sets up
 * a 576000-baud 8N1 port. getSketchVersion opens it, starts Read on its own thread, sends
 * "version", waits for that thread and returns the first non-blank line. It returns an empty
 * string if no line arrives within about ten seconds and null if opening or writing throws. The
 * port, the reply and the loop flag are static, so a new instance replaces the port used by an
 * earlier one.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace LanleTro.Utilities
{
    class SerialComm
    {
        private static readonly ILog log;

        private static SerialPort _serialPort;
        /// <summary>
        /// getSketchVersion resets this to empty before each request, so if no read succeeds the
        /// caller gets "".
        /// </summary>
        private static string message = "";
        /// <summary>
        /// Cleared by Read on a non-blank line or after 10 s, and by the error path in
        /// getSketchVersion.
        /// </summary>
        private static bool _continue = true;

        /// <summary>
        /// Each ReadLine can block for up to ReadTimeout (3600 ms); timeouts are logged and
        /// retried, so the stopwatch caps the total wait. For example, three straight timeouts end
        /// at about 10.8 s, when the finally block clears the flag.
        /// </summary>
        public static void Read()
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (_continue)
            {
                try
                {
                    if (sw.ElapsedMilliseconds > 10000)
                    {
                        _continue = false;
                        break;
                    }
                    message = _serialPort.ReadLine();
                    // Blank lines do not count as a reply, so the loop keeps reading.
                    if (!message.Trim().Equals(""))
                        _continue = false;
                }
                catch (TimeoutException te)
                {
                    log.Error("Device timeout (bypass): " + te);
                }
                catch (System.IO.IOException io)
                {
                    log.Error("Device not responding: " + io);
                }
                catch (Exception e)
                {
                    log.Error("Unknown error: " + e);
                }
                finally
                {
                    if (sw.ElapsedMilliseconds > 10000)
                    {
                        _continue = false;
                    }
                }
            }
        }

        static SerialComm()
        {
            log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }

        public SerialComm(USBDeviceInfo device)
        {
            _serialPort = new SerialPort(device.COMport, 576000, Parity.None, 8, StopBits.One);
        }

        public async Task<string> getSketchVersion()
        {
            return await Task.Run(async () =>
            {
                try
                {
                    log.Debug("Retrieving version from device...");
                    message = "";
                    Thread readThread = new Thread(Read);
                    _serialPort.ReadTimeout = 3600;
                    _serialPort.WriteTimeout = 3600;
                    // The port is opened before the reader thread starts, so its first ReadLine
                    // works on an open port.
                    _serialPort.Open();
                    _continue = true;
                    await Task.Delay(10);
                    readThread.Start();
                    await Task.Delay(5);
                    _serialPort.WriteLine("version");
                    // Join returns only after Read has exited with _continue already false, so the
                    // wait loop below normally ends at once.
                    readThread.Join();
                    while (_continue)
                    {
                        await Task.Delay(5);
                    }
                    _serialPort.Close();
                    _serialPort.Dispose();
                    return message;
                }
                catch (Exception e)
                {
                    log.Error("Critical error while reading version at: " + e.Message);
                    _continue = false;
                    // On failure the port is closed and null is returned, which keeps an error
                    // apart from an empty reply.
                    _serialPort.Close();
                    return null;
                }
            });
        }
    }
}
