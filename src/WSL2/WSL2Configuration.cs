/*
 * Turns the two ISO paths and any extra arguments into the wsl.exe arguments that run
 * wsl-bootstrap as root in docker-desktop; the paths are quoted and AdditionalArgs is appended
 * raw.
 */
namespace Docker.Engines.WSL2
{
    public class WSL2Configuration
    {
        public string BaseImageIso { get; set; }
        public string CliIso { get; set; }
        public string AdditionalArgs { get; set; }

        public string ToWSLArgs()
        {
            return "-d docker-desktop -u root -e wsl-bootstrap run" +
                   " --base-image \"" + this.BaseImageIso + "\"" +
                   " --cli-iso \"" + this.CliIso + "\" " +
                   this.AdditionalArgs;
        }
    }
}
