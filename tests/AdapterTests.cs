/*
 * xUnit facts for the local adapter calls. They set values and read them back through the matching
 * getters, and they check the status codes returned for refused input. Facts that change shared
 * adapter state first save or choose a baseline, then restore it in a finally block or in closing
 * calls, because the process keeps one state and the assembly attribute runs the facts one at a
 * time. The address facts round-trip between colon text and the six-byte form. The COM port fact
 * checks list order and the in/out count convention.
 */
using System;
using Xunit;
using static Taldavia.Bluetooth.SDKBT;

// The stand-in keeps one state for the process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Taldavia.Bluetooth.Tests
{
    public class AdapterTests
    {
        [Fact]
        public void LocalNameIsSetAndReadBack()
        {
            // The name present before the test is saved so the finally block can put it back. The
            // getters' strings are trimmed of trailing NULs before use.
            string original = "";
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetLocalDeviceName(ref original));
            try
            {
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_SetLocalDeviceName("Taldavia Bench"));
                string name = "";
                GARSAVEL_BT_GetLocalDeviceName(ref name);
                Assert.Equal("Taldavia Bench", name.TrimEnd('\0'));
                // An empty name is refused with its own code rather than stored.
                Assert.Equal(LRDBTERR.LRDBTERR_SDK_DEVICE_NAME_EMPTY, GARSAVEL_BT_SetLocalDeviceName(""));
            }
            finally
            {
                GARSAVEL_BT_SetLocalDeviceName(original.TrimEnd('\0'));
            }
        }

        [Fact]
        public void LocalClassIsSetAndReadBack()
        {
            BT_DEVICE_CLASS original = new BT_DEVICE_CLASS();
            GARSAVEL_BT_GetLocalDeviceClass(ref original);
            try
            {
                // Bytes 0x5A, 0x02, 0x0C are the same class the fixtures give stored devices.
                // Struct equality then compares all three fields.
                BT_DEVICE_CLASS deviceClass = new BT_DEVICE_CLASS { deviceClass0 = 0x5A, deviceClass1 = 0x02, deviceClass2 = 0x0C };
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_SetLocalDeviceClass(deviceClass));
                BT_DEVICE_CLASS read = new BT_DEVICE_CLASS();
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetLocalDeviceClass(ref read));
                Assert.Equal(deviceClass, read);
            }
            finally
            {
                GARSAVEL_BT_SetLocalDeviceClass(original);
            }
        }

        [Fact]
        public void RadioModesTakeValidValuesAndRefuseOthers()
        {
            // In limited mode the test expects a second argument of 45 to be accepted and 10 to be
            // refused with the invalid-parameter code.
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_SetDiscoverability(BT_DISCOVERABLE_MODE.DISCOVERABLE_LIMITED, 45));
            Assert.Equal(LRDBTERR.LRDBTERR_API_BTGAP_INVALID_PARAMETER, GARSAVEL_BT_SetDiscoverability(BT_DISCOVERABLE_MODE.DISCOVERABLE_LIMITED, 10));
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_SetConnectability(BT_CONNECTABLE_MODE.CONNECTABLE_ON));
            // Casting 5 builds a value outside the enum's named members, and the call is expected
            // to refuse it.
            Assert.Equal(LRDBTERR.LRDBTERR_API_BTGAP_INVALID_PARAMETER, GARSAVEL_BT_SetConnectability((BT_CONNECTABLE_MODE)5));
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_SetPairableIOControl(BT_PAIRABLE_IOCONTROL.PAIRABLE_IO_JUST_WORKS));
            Assert.Equal(LRDBTERR.LRDBTERR_API_BTGAP_INVALID_PARAMETER, GARSAVEL_BT_SetPairableIOControl((BT_PAIRABLE_IOCONTROL)9));

            // Every mode is turned off again so later facts start from a radio that is neither
            // discoverable, connectable nor pairable.
            GARSAVEL_BT_SetDiscoverability(BT_DISCOVERABLE_MODE.DISCOVERABLE_OFF, 0);
            GARSAVEL_BT_SetConnectability(BT_CONNECTABLE_MODE.CONNECTABLE_OFF);
            GARSAVEL_BT_SetPairableIOControl(BT_PAIRABLE_IOCONTROL.PAIRABLE_OFF);
        }

        [Fact]
        public void PowerOffAndOnShowsInStatus()
        {
            BT_LOCAL_DEVICE_STATUS status = new BT_LOCAL_DEVICE_STATUS();
            try
            {
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_DisableBluetooth());
                // The enabled check reports through status codes, here SERVICE_DISABLED, not
                // through a boolean.
                Assert.Equal(LRDBTERR.LRDBTERR_BT_SBT_SERVICE_DISABLED, GARSAVEL_BT_IsBluetoothEnabled());
                GARSAVEL_BT_GetLocalDeviceStatus(ref status);
                Assert.Equal(BT_MODULE_STATE.STATE_DOWN, status.moduleState);
            }
            finally
            {
                // Re-enabling sits in finally so a failed assertion does not leave the radio down
                // for later facts. Once re-enabled, the module reports not connected rather than
                // down.
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_EnableBluetooth());
            }
            Assert.Equal(LRDBTERR.LRDBTERR_BT_SBT_SERVICE_ENABLED, GARSAVEL_BT_IsBluetoothEnabled());
            GARSAVEL_BT_GetLocalDeviceStatus(ref status);
            Assert.Equal(BT_MODULE_STATE.STATE_NOT_CONNECTED, status.moduleState);
        }

        [Fact]
        public void StackRegistrationIsRefusedTheSecondTime()
        {
            // The first registration succeeds and a second one without deregistering is refused.
            // Deregistering then leaves the process unregistered, as the first call found it.
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_RegisterWithStack());
            Assert.Equal(LRDBTERR.LRDBTERR_API_STACK_ALREADY_OPEN, GARSAVEL_BT_RegisterWithStack());
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_DeregisterWithStack());
        }

        [Fact]
        public void LocalStatusAndStackVersionsAreRead()
        {
            BT_LOCAL_DEVICE_STATUS status = new BT_LOCAL_DEVICE_STATUS();
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetLocalDeviceStatus(ref status));
            // The status is expected to report version 2.1 for both HCI and LMP, the named
            // chipset, a six-byte address with at least one non-zero byte, and a non-zero firmware
            // value.
            Assert.Equal(HCI_VERSION.HCI_VER_2_1, status.HCIVersion);
            Assert.Equal(LMP_VERSION.LMP_VER_2_1, status.LMPVersion);
            Assert.Equal(BT_RADIOCHIPSET.BT_RADIOCHIPSET_LRDBT830, status.radioType);
            Assert.Equal(6, status.deviceAddress.address.Length);
            Assert.Contains(status.deviceAddress.address, b => b != 0);
            Assert.NotEqual(0u, status.firmware);

            // Both strings start null and are filled through ref. Trailing NULs are trimmed before
            // the emptiness checks.
            string api = null, sdk = null;
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetStackVersions(ref api, ref sdk));
            Assert.NotEmpty(api.TrimEnd('\0'));
            Assert.NotEmpty(sdk.TrimEnd('\0'));
        }

        [Fact]
        public void AddressStringGoesToBytesAndBack()
        {
            BT_ADDRESS address = new BT_ADDRESS();
            // Mixed-case hex digits parse and the two reserved bytes stay zero. Converting back
            // yields upper-case text with colons.
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_StrToBdAddr("5c:1a:7D:DA:71:13", ref address));
            Assert.Equal(new byte[] { 0x5C, 0x1A, 0x7D, 0xDA, 0x71, 0x13 }, address.address);
            Assert.Equal(new byte[2], address.reserved);

            string text = "";
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_BdAddrToStr(address, ref text));
            Assert.Equal("5C:1A:7D:DA:71:13", text.TrimEnd('\0'));
        }

        [Fact]
        public void MalformedAddressStringsAreRefused()
        {
            BT_ADDRESS address = new BT_ADDRESS();
            // Dash separators are refused, and the address bytes stay as they were, six zeros.
            Assert.Equal(LRDBTERR.LRDBTERR_SDK_ADDRESS_STRING_INVALID, GARSAVEL_BT_StrToBdAddr("00-1A-7D-DA-71-13", ref address));
            Assert.Equal(new byte[6], address.address);
            // Longer than the 18-byte buffer: the wrapper throws before the native call.
            Assert.Throws<ArgumentException>(() => GARSAVEL_BT_StrToBdAddr("00:1A:7D:DA:71:13:FF", ref address));
        }

        [Fact]
        public void VirtualComPortsAreAddedListedAndRemoved()
        {
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_AddVirtualCOMPort(7));
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_AddVirtualCOMPort(9));
            try
            {
                Assert.Equal(LRDBTERR.LRDBTERR_SDK_COM_PORT_ALREADY_EXISTS, GARSAVEL_BT_AddVirtualCOMPort(7));
                Assert.Equal(LRDBTERR.LRDBTERR_API_COM_PORT_INVALID, GARSAVEL_BT_AddVirtualCOMPort(256));

                uint[] ports = new uint[BT_MAX_VIRTUAL_PORTS];
                // count goes in as the array's capacity and comes back as the number of ports
                // written, so only ports[..count] is meaningful.
                uint count = (uint)ports.Length;
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetVirtualCOMPorts(ref ports, ref count));
                Assert.Equal(new uint[] { 7, 9 }, ports[..(int)count]);

                BT_SERIAL_INFO[] serial = new BT_SERIAL_INFO[BT_MAX_VIRTUAL_PORTS];
                count = (uint)serial.Length;
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetSerialPorts(ref serial, ref count));
                Assert.Equal(2u, count);
                // Port 9, added second, sits at index 1. It has portType 1 and inUse 0 while
                // nothing has opened it.
                Assert.Equal(new BT_SERIAL_INFO { portNumber = 9, portType = 1, inUse = 0 }, serial[1]);

                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_RemoveVirtualCOMPort(7));
                Assert.Equal(LRDBTERR.LRDBTERR_API_COM_PORT_INVALID, GARSAVEL_BT_RemoveVirtualCOMPort(7));
                // A caller's array of one takes one entry, and the count says so.
                ports = new uint[1];
                count = 1;
                // After 7 is removed and added again it lands after 9. With room for one entry the
                // call returns 9 and a count of 1, so the list keeps the order in which ports were
                // added.
                GARSAVEL_BT_AddVirtualCOMPort(7);
                GARSAVEL_BT_GetVirtualCOMPorts(ref ports, ref count);
                Assert.Equal(1u, count);
                Assert.Equal(9u, ports[0]);
            }
            finally
            {
                // Both removals run unconditionally and their results are ignored, because 7 may
                // already be gone.
                GARSAVEL_BT_RemoveVirtualCOMPort(7);
                GARSAVEL_BT_RemoveVirtualCOMPort(9);
            }
        }
    }
}
