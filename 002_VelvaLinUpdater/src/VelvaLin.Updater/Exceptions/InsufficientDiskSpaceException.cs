/*
 * Reports too little free disk space, keeping both byte counts and showing them in the message as
 * binary gigabytes with one decimal.
 */
using System.Globalization;

namespace VelvaLin.Updater.Exceptions;

public sealed class InsufficientDiskSpaceException : UpdaterException
{
    public InsufficientDiskSpaceException(long required, long available)
        : base($"Недостаточно места на диске: нужно {FormatGb(required)} ГБ, " +
               $"свободно {FormatGb(available)} ГБ.")
    {
        Required = required;
        Available = available;
    }

    public long Required { get; }

    public long Available { get; }

    /// <summary>
    /// Example: 1610612736 bytes gives "1.5".
    /// </summary>
    private static string FormatGb(long bytes)
        => (bytes / (1024d * 1024 * 1024)).ToString("F1", CultureInfo.InvariantCulture);
}
