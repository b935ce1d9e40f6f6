using Newtonsoft.Json;

namespace Velretra.GyStation.Model.App
{
    /// <summary>
    /// A notification another program asks GyStation to show, in the Balloon mode's argument or as
    /// the data of a BalloonMessage window message. The senders write it as a JSON object:
    /// {"Title": "...", "Content": "...", "Url": "...", "FilePath": "..." or null (an image shown as
    /// a thumbnail), "IsTeams": true, false or null, "Option": "draw", "trim" or null (the edit
    /// button)}.
    /// </summary>
    public class BalloonMessage
    {
        public string Title { get; set; }
        public string Content { get; set; }
        public string Url { get; set; }
        public string FilePath { get; set; }
        public bool? IsTeams { get; set; }
        public string Option { get; set; }

        /// <summary>
        /// Returns null, meaning nothing to show, for a blank or malformed message.
        /// </summary>
        public static BalloonMessage Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<BalloonMessage>(raw);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
