using System.Media;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.UI.Service
{
    public class SoundPlayService
    {
        /// <summary>
        /// Plays one of this assembly's embedded sounds (Velretra.VelretraGIF.Resources.*.wav) to its
        /// end, off the calling thread.
        /// </summary>
        public virtual Task PlaySoundAsync(string manifestResourceName)
        {
            return Task.Run(() =>
            {
                using (var stream = typeof(SoundPlayService).Assembly.GetManifestResourceStream(manifestResourceName))
                using (var player = new SoundPlayer(stream))
                {
                    player.PlaySync();
                }
            });
        }
    }
}
