/*
 * Encodes text in code page 1251 into a fixed 16-byte field, cutting or zero-padding it; the
 * code-pages provider must be registered before first use, which TariffScheduleTask.Execute does.
 */
using System.Text;

namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Helpers;

public static class DlmsStringConverterHelper
{
    private const int MAX_LENGTH = 16;
    private static readonly Encoding Encoding = Encoding.GetEncoding(1251);

    public static byte[] ConvertToBytes(string text)
    {
        List<byte> payload = new List<byte>();
        byte[] bytes = Encoding.GetBytes(text);

        // For example, "ABC" gives 3 text bytes then 13 zeros, and a 20-byte text keeps only its
        // first 16.
        int length = Math.Min(MAX_LENGTH, bytes.Length);
        int remainder = MAX_LENGTH - length;

        for (int i = 0; i < length; i++)
        {
            payload.Add(bytes[i]);
        }

        // Заполняем нулями если маленькая длина
        for (int i = remainder; i > 0; i--)
        {
            payload.Add(0);
        }
        
        return payload.ToArray();
    }
}
