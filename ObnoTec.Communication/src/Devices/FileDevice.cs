/*
 * Replays byte values stored as text in a file as a device connection: FileDevice creates a fresh
 * FileReader on every Connect, and that reader serves the parsed bytes endlessly.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace ObnoTec.Communication.Devices
{
    public class FileReader : BaseReader
    {
        int position;
        byte[] data;

        public FileReader(string fileName)
        {
            string content = File.ReadAllText(fileName);

            // Leading zeros are trimmed and a token left empty becomes "0", so "007" parses as 7
            // and "000" as 0.
            data = content.Split(new[] { '\r', '\n', ' ' })
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.TrimStart(new[] { '0' }))
                .Select(x => x.Length == 0 ? "0" : x)
                .Select(byte.Parse)
                .ToArray();
        }

        public override int ReadBytes(byte[] buffer, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // The modulo wraps back to the first byte, so reading past the end repeats the
                // file's data.
                buffer[offset + i] = data[position++ % data.Length];
            }
            Thread.Sleep(62);
            return count;
        }
    }

    public class FileDevice : Device
    {
        string fileName;

        public override string Description => $"[File]: {Path.GetFileName(fileName)}";

        public FileDevice(string fileName)
        {
            this.fileName = fileName;

            IsConnectable = true;
            IsPinRequired = false;
            Icon = "fileIcon";
        }

        public override IConnection Connect()
        {
            return new FileReader(fileName);
        }
    }
}
