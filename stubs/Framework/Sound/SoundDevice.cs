// Stand-in for the sound device (the maker's system-sound player): this machine has no speaker, so
// playing a sound prints one line `sound <- <name>` on the console instead.
using MonoMac.Host;

namespace Util.Sound
{
    public sealed class SoundDevice
    {
        public void PlaySound(string name)
        {
            HostConsole.WriteLine("sound <- " + name);
        }
    }
}
