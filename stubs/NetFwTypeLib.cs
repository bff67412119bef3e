// Stand-in for the Windows Firewall's COM type library (NetFwTypeLib), a part of Windows that can't
// be had here. It declares only the interface and member this program calls; on Windows the
// firewall's own type library takes its place.

namespace NetFwTypeLib
{
    public interface INetFwPolicy2
    {
        void EnableRuleGroup(int profileTypesBitmask, string group, bool enable);
    }
}
