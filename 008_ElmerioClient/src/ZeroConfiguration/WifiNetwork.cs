/*
 * Holds one Wi-Fi network's name and password, copied into the configuration packet.
 */
namespace Elmerio.Client.ZeroConfiguration;

public class WifiNetwork
{
    public WifiNetwork(string name, string password)
    {
        Name = name;
        Password = password;
    }

    public string Name { get; set; }
    public string Password { get; set; }
}
