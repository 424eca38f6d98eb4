/*
 * Gives the platform its way into the driver. When the driver is loaded, it reads the driver's
 * embedded JSON definition and builds the NVR event entity. It wraps that entity with its
 * configuration controller and returns it inside a DispatchingDeviceController.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.Identification;
using Crestron.DeviceDrivers.SDK.Protocol;
using Crestron.DeviceDrivers.SDK.Sockets;
using Crestron.SimplSharp;
using NVR_RALDERIA_EventManager;

/// <summary>
/// 驱动程序集入口点，创建驱动控制器实例
/// </summary>
public sealed class EntryPoint : DriverAssemblyEntryPoint
{
    /// <summary>
    /// 在加载Driver时调用此方法
    /// </summary>
    public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
    {
        CrestronConsole.PrintLine("========");
        CrestronConsole.PrintLine("NVR_RALDERIA_EventManager driver loading");
        // The type locates the assembly that holds the embedded resource, and the string is that
        // resource's full manifest name.
        var driverResources = DriverImplementationResources.FromCreationArgs(
            args,
            typeof(EntryPoint),
            "NVR_RALDERIA_EventManager.NVR_RALDERIA_EventManager.json");

        var driver = new NVREventDriverEntity(args, driverResources);
        // Exposes the entity under its own controller ID together with its configuration
        // controller.
        var configurableEntity = new ConfigurableDriverEntity(driver.ControllerId, driver, driver.ConfigurationController);

        // No localization object is supplied to the controller.
        IDriverControllerLocalization localization = null;
        return new DispatchingDeviceController(
            configurableEntity,
            args,
            localization);
    }
}
