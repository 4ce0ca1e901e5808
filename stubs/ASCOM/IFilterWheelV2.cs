// Stand-in for the ASCOM Platform's filter wheel interface: the members the driver implements.
using System.Collections;

namespace ASCOM.DeviceInterface
{
    /// <summary>
    /// What an ASCOM client calls on a filter wheel driver.
    /// </summary>
    public interface IFilterWheelV2
    {
        void SetupDialog();
        ArrayList SupportedActions { get; }
        string Action(string actionName, string actionParameters);
        void CommandBlind(string command, bool raw);
        bool CommandBool(string command, bool raw);
        string CommandString(string command, bool raw);
        void Dispose();
        bool Connected { get; set; }
        string Description { get; }
        string DriverInfo { get; }
        string DriverVersion { get; }
        short InterfaceVersion { get; }
        string Name { get; }
        int[] FocusOffsets { get; }
        string[] Names { get; }
        short Position { get; set; }
    }
}
