namespace LibreHardwareMonitor.Hardware { }
