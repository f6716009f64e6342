/*
 * Registers with the stack and starts one inquiry in RSSI mode. The inquiry's callback stores the
 * results and signals an event, and the main flow waits on that event. It then prints each
 * device's name, address, three class bytes as hex and RSSI, with its SDP service list, and
 * finally deregisters.
 */
using System;
using System.Threading;
using Taldavia.Bluetooth;
using static Taldavia.Bluetooth.SDKBT;

// Registers with the stack, runs an inquiry in RSSI mode and prints each device found.
LRDBTERR errNum = GARSAVEL_BT_RegisterWithStack();
Console.WriteLine("RegisterWithStack: " + errNum);

ManualResetEventSlim done = new ManualResetEventSlim();
BT_INQUIRY_RESULTS found = new BT_INQUIRY_RESULTS();
errNum = GARSAVEL_BT_InquiryStart(BT_INQUIRY_MODE.INQUIRY_RSSI, BT_SDK_MIN_INQUIRY_TIME, (results, parameter) =>
{
    found = results;
    done.Set();
}, 0);
Console.WriteLine("InquiryStart: " + errNum);

// Short-circuiting skips the wait when the start call failed. If no result arrives within ten
// seconds nothing is printed, and deregistration still runs.
if (errNum == LRDBTERR.LRDBTERR_SUCCESS && done.Wait(TimeSpan.FromSeconds(10)))
{
    Console.WriteLine(found.numDevices + " device(s) found");
    for (int i = 0; i < found.numDevices; i++)
    {
        BT_INQUIRY_RESULT device = found.results[i];
        string address = "";
        GARSAVEL_BT_BdAddrToStr(device.deviceAddress, ref address);
        Console.WriteLine("{0}  {1}  class {2:X2}{3:X2}{4:X2}  RSSI {5}", device.deviceName, address.TrimEnd('\0'),
            device.deviceClass.deviceClass0, device.deviceClass.deviceClass1, device.deviceClass.deviceClass2, device.RSSI);
        for (int j = 0; j < device.servicesResult.numSDPResults; j++)
        {
            Console.WriteLine("    {0} (0x{1:X4})", device.servicesResult.serviceResults[j].serviceType, device.servicesResult.serviceResults[j].serviceUUID);
        }
    }
}

GARSAVEL_BT_DeregisterWithStack();
