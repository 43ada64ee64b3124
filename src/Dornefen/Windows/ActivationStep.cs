namespace Dornefen.Windows;

/// <summary>
/// The pages ShowPage switches between. The steps that have no view of their own show the view of
/// the step they alias: loading shows the splash, code entry the activation page, device binding
/// the commit progress and the device details the settings page.
/// </summary>
internal enum ActivationStep
{
    Splash,
    Loading = Splash,
    Home,
    RegionPicker = Home,
    Settings,
    DeviceDetails = Settings,
    Activation,
    Code = Activation,
    Commit,
    Devices = Commit,
    Disclosure,
    RegionSetup
}
