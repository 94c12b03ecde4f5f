namespace LanviLia.Core
{
    public enum NetProblem
    {
        None,
        Mask,
        Address,
        NetworkAddress,
        BroadcastAddress,
        GatewayOutside,
        GatewaySame
    }

    public enum SetIpResult
    {
        Ok,
        WrongPassword,
        InUse,
        BadValues,
        Closed,
        Busy,
        NoAnswer
    }

    /// <summary>The operating system's neighbour query: the hardware address
    /// that answers for the target, or null.</summary>
    public interface IArpProbe
    {
        /// <summary>
        /// Both addresses are IPv4 values, most significant byte first. WinArpProbe returns six
        /// bytes or null.
        /// </summary>
        byte[] Resolve(uint target, uint source);
    }
}
