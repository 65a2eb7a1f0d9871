/*
 * Represents one usage history record: a moment, an event and the source that produced it, either
 * given directly or decoded from a raw record. Equality and hashing use all three values, and the
 * == operator handles null on either side.
 */
using System;
using System.Linq;

namespace Net.Sf.History
{
  public class HistoryEntry : IEquatable<HistoryEntry>
  {
    public static readonly byte RawHistoryEntrySize = 6;
    /// <summary>
    /// Raw times count seconds from baseDate, which is the UTC epoch moved forward by this many
    /// seconds.
    /// </summary>
    private const double BASE_UTC_DATE_SECONDS = 1451606400;
    private readonly DateTime baseDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(BASE_UTC_DATE_SECONDS);

    public DateTime Moment { get; private set; }
    public HistoryEvent Event { get; private set; }
    public HistorySource Source { get; private set; }

    public HistoryEntry(byte[] raw)
    {
      create(raw);
    }

    public HistoryEntry(DateTime moment, HistoryEvent evnt, HistorySource source)
    {
      Moment = moment;
      Event = evnt;
      Source = source;
    }

    private void create(byte[] raw)
    {
      // Only the first five bytes are decoded, yet any array shorter than six bytes is rejected.
      if (raw.Length < RawHistoryEntrySize)
      {
        throw new ArgumentException("History data is too short", "raw");
      }

      // The first four bytes are a big-endian count of seconds and are reversed for BitConverter,
      // so bytes 00 00 00 3C give 60 seconds after baseDate. The result is then converted to local
      // time.
      var rawTimeSeconds = BitConverter.ToUInt32(raw.Take(RawHistoryEntrySize - 2).Reverse().ToArray(), 0);
      Moment = baseDate.AddSeconds(rawTimeSeconds).ToLocalTime();
      byte evt = raw[RawHistoryEntrySize - 2];
      // When choosing the source, bit 0x40 of the fifth byte wins over bit 0x80; with neither bit
      // set the source is PkiClient.
      if ((evt & 0x40) == 0x40)
      {
        Source = HistorySource.Unknown;
      }
      else if ((evt & 0x80) == 0x80)
      {
        Source = HistorySource.Csp;
      }
      else
      {
        Source = HistorySource.PkiClient;
      }
      // The event is the fifth byte XORed with the numeric value of the chosen source.
      Event = (HistoryEvent)(evt ^ (byte)Source);
    }

    public override string ToString()
    {
      return string.Format("Moment: {0:yyyy-MM-dd HH:mm:ss}, Event: {1}, Source: {2}", Moment, Event, Source);
    }

    /// <summary>
    /// Serves as a hash function for a particular type.
    /// </summary>
    /// <returns>
    /// A hash code for the current <see cref="T:System.Object"/>.
    /// </returns>
    public override int GetHashCode()
    {
      // Multiplication binds tighter than ^, so each value is scaled before the three are XORed.
      return Moment.GetHashCode() * 814 ^ Event.GetHashCode() * 251 ^ Source.GetHashCode() * 154;
    }

    public static bool operator ==(HistoryEntry a, HistoryEntry b)
    {
      if ((object)a == null)
      {
        return ((object)b == null);
      }
      return a.Equals(b);
    }

    public static bool operator !=(HistoryEntry a, HistoryEntry b)
    {
      return !(a == b);
    }

    #region IEquatable implementation

    public bool Equals(HistoryEntry other)
    {
      if ((object)other == null)
        return false;
      if (object.ReferenceEquals(this, other))
        return true;
      return other.Moment == Moment && other.Event == Event && other.Source == Source;
    }

    /// <summary>
    /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
    /// </summary>
    /// <param name="obj">The <see cref="T:System.Object" /> to compare with the current <see cref="T:System.Object" />.</param>
    /// <returns>
    ///   <c>true</c> if the specified <see cref="T:System.Object"/> is equal to the current
    /// <see cref="T:System.Object"/>; otherwise, <c>false</c>.
    /// </returns>
    public override bool Equals(object obj)
    {
      return Equals(obj as HistoryEntry);
    }

    #endregion
  }
}
