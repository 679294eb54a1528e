// Stand-in: simulated meter with its GSM modem, speaking the device library stand-in's "pellefen" protocol.
using System.Globalization;
using DeviceSimulator;

const string usage = """
    Usage: DeviceSimulator --port PORT [options]
      --host HOST            server host (default 127.0.0.1)
      --port PORT            server device port (required)
      --serial NNNNNNNN      serial number, 8 digits; repeat it or give a comma list
                             for several meters behind one modem (default 12345678)
      --product-code N       product code in "firmware", 1..999 (default 53)
      --password N           meter password, 0..99999999 (default 0)
      --iccid DIGITS         SIM ICCID (default 89701010000012345678)
      --signal DBM           signal level in dBm, -128..127 (default -70)
      --specs DIR            specification folder (default Specifications next to the program)
    """;

SimulatedMeterOptions options;
try
{
    options = Parse(args);
}
catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException)
{
    Console.Error.WriteLine("Error: " + ex.Message);
    Console.Error.WriteLine(usage);
    return 2;
}

SimulatedMeter meter;
try
{
    meter = new SimulatedMeter(options);
}
catch (ArgumentException ex)
{
    Console.Error.WriteLine("Error: " + ex.Message);
    Console.Error.WriteLine(usage);
    return 2;
}

using var cancellation = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    cancellation.Cancel();
};

try
{
    await meter.RunAsync(cancellation.Token);
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine("Error: " + ex.Message);
    return 1;
}

static SimulatedMeterOptions Parse(string[] args)
{
    var options = new SimulatedMeterOptions();
    var serials = new List<int>();
    var portGiven = false;

    for (var i = 0; i < args.Length; i++)
    {
        var name = args[i];
        if (name is "-h" or "--help")
            throw new ArgumentException("help requested");
        if (i + 1 >= args.Length)
            throw new ArgumentException($"{name} needs a value");
        var value = args[++i];

        switch (name)
        {
            case "--host":
                options.Host = value;
                break;
            case "--port":
                options.Port = int.Parse(value, CultureInfo.InvariantCulture);
                portGiven = true;
                break;
            case "--serial":
            case "--serials":
                foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (part.Length != 8 || !part.All(char.IsAsciiDigit))
                        throw new ArgumentException($"serial '{part}' is not 8 digits");
                    serials.Add(int.Parse(part, CultureInfo.InvariantCulture));
                }
                break;
            case "--product-code":
                options.ProductCode = int.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "--password":
                options.Password = uint.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "--iccid":
                options.Iccid = value;
                break;
            case "--signal":
                options.SignalLevel = sbyte.Parse(value, CultureInfo.InvariantCulture);
                break;
            case "--specs":
                options.SpecificationsDirectory = value;
                break;
            default:
                throw new ArgumentException($"unknown option {name}");
        }
    }

    if (!portGiven)
        throw new ArgumentException("--port is required");
    if (serials.Count > 0)
        options.Serials = serials;
    return options;
}
