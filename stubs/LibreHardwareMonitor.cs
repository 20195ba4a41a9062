/*
 * Stand-in for the LibreHardwareMonitor library, which reads CPU sensors through a kernel driver
 * and is served by no package registry here. It holds only the members SidebarWindow calls and
 * finds no hardware, so the window falls back to its Core Temp / WMI temperature path.
 */
using System.Collections.Generic;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType
    {
        Cpu
    }

    public enum SensorType
    {
        Temperature
    }

    public interface ISensor
    {
        SensorType SensorType { get; }
        string Name { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        void Update();
    }

    /// <summary>
    /// A monitor session; Open finds no hardware, so Hardware stays empty.
    /// </summary>
    public class Computer
    {
        private readonly List<IHardware> hardware = new List<IHardware>();

        public bool IsCpuEnabled { get; set; }

        public IList<IHardware> Hardware
        {
            get { return hardware; }
        }

        public void Open()
        {
        }

        public void Close()
        {
            hardware.Clear();
        }
    }
}
