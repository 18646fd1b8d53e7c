// Stands in for the NModbus4 package, which NuGet does not serve here: only the members that Form1 calls,
// doing Modbus RTU over the SerialPort that it is handed.
using System;
using System.IO;
using System.IO.Ports;

namespace Modbus.Device
{
    public class ModbusTransport
    {
        /// <summary>
        /// Defaults to 0 in this stub, so a timeout or bad reply fails on the first try, whereas
        /// NModbus4's transport starts with three retries.
        /// </summary>
        public int Retries { get; set; }
        public int ReadTimeout { get; set; }
    }

    public class ModbusSerialMaster : IDisposable
    {
        readonly SerialPort port;

        ModbusSerialMaster(SerialPort port)
        {
            this.port = port;
        }

        public ModbusTransport Transport { get; } = new ModbusTransport();

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort)
        {
            return new ModbusSerialMaster(serialPort);
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            Request(slaveAddress, 6, registerAddress, value, 8);
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] reply = Request(slaveAddress, 3, startAddress, numberOfPoints, 5 + 2 * numberOfPoints);
            var registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
            {
                registers[i] = (ushort)(reply[3 + 2 * i] << 8 | reply[4 + 2 * i]);
            }
            return registers;
        }

        public void Dispose()
        {
            port.Dispose();
        }

        // Sends slave, function, address and value (or count) big-endian, then the CRC, and returns the checked reply;
        // a timeout or a bad reply is tried again up to Transport.Retries times, an exception reply throws at once.
        byte[] Request(byte slave, byte function, ushort address, ushort value, int replyLength)
        {
            var request = new byte[] { slave, function, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value, 0, 0 };
            ushort crc = Crc(request, 6);
            request[6] = (byte)crc;
            request[7] = (byte)(crc >> 8);
            port.ReadTimeout = Transport.ReadTimeout;
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    port.DiscardInBuffer();
                    port.Write(request, 0, request.Length);
                    var reply = new byte[replyLength];
                    Read(reply, 0, 2);
                    bool refused = reply[1] == (function | 0x80);
                    int length = refused ? 5 : replyLength;
                    Read(reply, 2, length - 2);
                    if (reply[0] != slave || Crc(reply, length - 2) != (reply[length - 2] | reply[length - 1] << 8)
                        || !refused && (reply[1] != function || function == 3 && reply[2] != replyLength - 5))
                    {
                        throw new IOException("Bad reply from slave " + slave);
                    }
                    if (refused)
                    {
                        // An exception reply surfaces here as InvalidOperationException, unlike
                        // NModbus4, which throws its SlaveException carrying the slave's exception
                        // code.
                        throw new InvalidOperationException("Slave " + slave + " answered function " + function + " with exception " + reply[2]);
                    }
                    return reply;
                }
                catch (Exception e) when ((e is TimeoutException || e is IOException) && attempt < Transport.Retries)
                {
                }
            }
        }

        void Read(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int read = port.Read(buffer, offset, count);
                offset += read;
                count -= read;
            }
        }

        // CRC-16/MODBUS: starts at 0xFFFF, polynomial 0xA001, sent low byte first.
        static ushort Crc(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (ushort)((crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1);
                }
            }
            return crc;
        }
    }
}
