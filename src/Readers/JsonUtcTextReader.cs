/*
 * Wraps JSON reading so every date token it yields is labelled UTC. Local-kind dates are converted
 * first, and in unix mode dates before the Unix epoch are clamped up to it.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Evvotor.AspNetCore.Readers {
    public class JsonUtcTextReader : JsonTextReader
    {
        private readonly bool adjustToUnixEpoch;

        public JsonUtcTextReader(TextReader reader, bool adjustToUnixEpoch = false)
            : base(reader)
        {
            this.adjustToUnixEpoch = adjustToUnixEpoch;
        }

        public override bool Read()
        {
            bool result = base.Read();
            if (result)
            {
                if (Value is DateTime date)
                {
                    // A date with an offset is parsed as local time, so it is turned to UTC, not relabelled.
                    if (date.Kind == DateTimeKind.Local) {
                        date = date.ToUniversalTime();
                    }
                    // Raising earlier dates to the epoch keeps the Unix-seconds output from going
                    // negative.
                    if (adjustToUnixEpoch && date < DateTimeOffset.UnixEpoch.UtcDateTime) {
                        date = DateTimeOffset.UnixEpoch.UtcDateTime;
                    }
                    // Dates of unspecified kind are relabelled as UTC without shifting their clock
                    // value.
                    SetToken(JsonToken.Date, DateTime.SpecifyKind(date, DateTimeKind.Utc));
                }
            }
            return result;
        }
    }
}
