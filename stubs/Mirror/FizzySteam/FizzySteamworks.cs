// Stand-in for FizzySteamworks (Mirror.FizzySteam): the Steam transport; reaches no other machine.
namespace Mirror.FizzySteam
{
    public class FizzySteamworks : Transport
    {
        internal override string ConnectFailure(string address)
        {
            return $"FizzySteamworks: could not reach Steam host {address}";
        }
    }
}
