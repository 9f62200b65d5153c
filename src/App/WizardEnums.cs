/*
 * The states the main form moves through: the wizard's steps, flows and sections, and the rows and
 * licence states of the scan checklist. BootLine's values index ScanView.Rows, so its order is the
 * order of the form's featureCodes titles.
 */
namespace App
{
    internal enum Step
    {
        Welcome, Choose, ChooseMap, Connect, Onboard, Licence, Register, Installing, Done, Firmware,
        MyWatch, Library, Routes, Activities, Beacon, Pois, Planner
    }

    internal enum Flow { None, Install, Manage, MyWatch, Activate }

    /// <summary>
    /// The two sections of the manage tabs; the default is the non-tactical one.
    /// </summary>
    internal enum Section { Trail, Tactical }

    internal enum BootLine { Usb, Files, Unit, Model, Space, App, Licence, Server }

    internal enum BootLic { Unknown, None, Checking, Pro }
}
