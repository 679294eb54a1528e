/*
 * Reads the serial numbers a device sends right after it connects, using a single read of up to
 * 1024 bytes that must arrive within five seconds. The bytes are split on CR or LF, and each
 * segment of exactly eight ASCII digits becomes an int in the result list, in the order received.
 * A timeout or a closed stream returns an empty list, while cancellation and other failures are
 * logged and rethrown. LogResult then reports what was found.
 */
using Microsoft.Extensions.Logging;
using System.Net.Sockets;
using System.Text;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.Helpers.SerialNumberReader
{
    /// <summary>
    /// Provides functionality for reading device serial numbers from a network stream.
    /// </summary>
    public class SerialNumberReader : ISerialNumberReader
    {
        private readonly ILogger<SerialNumberReader> _logger;

        /// <summary>
        /// Maximum time to wait for data to be read from the stream.
        /// </summary>
        private const int ReadTimeoutMs = 5000;

        /// <summary>
        /// Size of the read buffer for serial number data.
        /// </summary>
        private const int BufferSize = 1024;

        /// <summary>
        /// Expected length of a valid serial number in characters.
        /// </summary>
        private const int ExpectedSerialLength = 8;

        /// <summary>
        /// Initializes a new instance of the SerialNumberReader class.
        /// </summary>
        /// <param name="logger">Logger for recording operation outcomes.</param>
        public SerialNumberReader(ILogger<SerialNumberReader> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Reads serial numbers from a network stream asynchronously.
        /// </summary>
        /// <param name="stream">Network stream to read from.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        public async Task<List<int>> ReadSerialNumbersFromStreamAsync(NetworkStream stream, CancellationToken cancellationToken)
        {
            var serialNumbers = new List<int>();
            var buffer = new byte[BufferSize];

            try
            {
                stream.ReadTimeout = ReadTimeoutMs;

                // The read races a 5000 ms delay tied to the same token. If the delay finishes
                // first, the empty list is returned without awaiting the read.
                var readTask = stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                var timeoutTask = Task.Delay(ReadTimeoutMs, cancellationToken);

                if (await Task.WhenAny(readTask, timeoutTask) == timeoutTask)
                {
                    _logger.LogError($"Read operation timed out after {ReadTimeoutMs}ms");
                    return serialNumbers;
                }

                // Only this single read is parsed, so serial numbers come only from the bytes it
                // returned.
                int bytesRead = await readTask;

                if (bytesRead == 0)
                {
                    _logger.LogWarning("No data received from stream");
                    return serialNumbers;
                }

                _logger.LogDebug("Raw data received ({BytesRead} bytes): {RawData}",
                    bytesRead, BitConverter.ToString(buffer, 0, bytesRead));

                // startIndex marks the first byte of the current segment. A segment ends at each
                // CR or LF, and back-to-back delimiters such as CR LF create empty segments that
                // are skipped.
                int startIndex = 0;
                for (int i = 0; i < bytesRead; i++)
                {
                    // Check for CR (0x0D) or LF (0x0A) as delimiters
                    if (buffer[i] == 0x0D || buffer[i] == 0x0A)
                    {
                        if (i - startIndex > 0)
                        {
                            int length = i - startIndex;

                            // Segments of any length other than eight are logged and dropped. An
                            // eight-byte segment is also dropped if TryParseSerialNumber rejects
                            // it.
                            if (length == ExpectedSerialLength)
                            {
                                if (TryParseSerialNumber(buffer, startIndex, length, out int serialNumber))
                                {
                                    serialNumbers.Add(serialNumber);
                                    _logger.LogDebug("Found serial number: {SerialNumber}", serialNumber);
                                }
                            }
                            else
                            {
                                _logger.LogWarning("Unexpected serial number length: {Length} bytes at position {Position}",
                                    length, startIndex);
                            }
                        }

                        startIndex = i + 1;
                    }
                }

                // Bytes after the last delimiter form a final segment under the same eight-byte
                // rule, so input without a trailing newline is still accepted. For example,
                // 12345678 CR LF 87654321 yields 12345678 at CR, an empty segment skipped at LF,
                // and 87654321 from this trailing part.
                if (startIndex < bytesRead)
                {
                    int length = bytesRead - startIndex;
                    if (length == ExpectedSerialLength)
                    {
                        if (TryParseSerialNumber(buffer, startIndex, length, out int serialNumber))
                        {
                            serialNumbers.Add(serialNumber);
                            _logger.LogDebug("Found serial number without trailing delimiter: {SerialNumber}",
                                serialNumber);
                        }
                    }
                    else
                    {
                        _logger.LogWarning("Unexpected trailing data length: {Length} bytes", length);
                    }
                }

                LogResult(serialNumbers);
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebug("Serial number reading was cancelled");
                throw;
            }
            catch (TimeoutException ex)
            {
                _logger.LogError(ex, "Timeout while reading serial numbers from stream");
                // A TimeoutException reaches the caller as an IOException, with the original
                // exception as its inner exception.
                throw new IOException("Read timeout", ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reading serial numbers from stream");
                throw;
            }

            return serialNumbers;
        }

        /// <summary>
        /// Waits for data to become available on the stream.
        /// </summary>
        private async Task WaitForDataAsync(NetworkStream stream, CancellationToken cancellationToken)
        {
            // Polls every 100 ms until data is available, the stream stops being readable, or
            // cancellation is requested. Cancellation during a delay makes Task.Delay throw
            // OperationCanceledException.
            while (!stream.DataAvailable && stream.CanRead && !cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(100, cancellationToken);
            }
        }

        /// <summary>
        /// Attempts to parse a serial number from a segment of the byte buffer.
        /// </summary>
        private bool TryParseSerialNumber(byte[] buffer, int startIndex, int length, out int result)
        {
            result = 0;
            try
            {
                for (int i = 0; i < length; i++)
                {
                    byte b = buffer[startIndex + i];
                    // Every byte must be an ASCII digit before conversion. This rules out signs
                    // and spaces, which int.TryParse would otherwise accept.
                    if (b < 0x30 || b > 0x39) // Check if byte is a digit (0-9)
                    {
                        _logger.LogWarning("Non-digit character found in serial number: 0x{B:X2}", b);
                        return false;
                    }
                }

                string serialString = Encoding.ASCII.GetString(buffer, startIndex, length);

                // Eight digits are at most 99999999, well within int range. Leading zeros are
                // lost, so 00001234 becomes 1234.
                if (int.TryParse(serialString, out result))
                {
                    return true;
                }

                _logger.LogWarning("Failed to parse serial number: {SerialString}", serialString);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error parsing serial number bytes");
                return false;
            }
        }

        /// <summary>
        /// Logs the results of the serial number reading operation.
        /// </summary>
        private void LogResult(List<int> serialNumbers)
        {
            if (serialNumbers.Any())
            {
                _logger.LogInformation("Successfully read {Count} serial numbers: {SerialNumbers}",
                    serialNumbers.Count,
                    string.Join(", ", serialNumbers));
            }
            else
            {
                _logger.LogWarning("No valid serial numbers found in the received data");
            }
        }
    }
}
