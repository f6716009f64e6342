/*
 * xUnit facts for the stored device and service database. A device record is added, read, renamed
 * and deleted, and its remote services are handled by name and by type. A local serial port server
 * goes from added through started and stopped to removed. Records come from the Fixtures builders,
 * and facts that store records delete them in finally blocks. The last two facts check that failed
 * lookups zero the count or leave the caller's struct untouched.
 */
using Xunit;
using static Taldavia.Bluetooth.SDKBT;
using static Taldavia.Bluetooth.Tests.Fixtures;

namespace Taldavia.Bluetooth.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Reads the device count and fails the calling test if the read itself fails.
        /// </summary>
        private static uint NumDevices()
        {
            uint count = 0;
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetNumDevices(ref count));
            return count;
        }

        [Fact]
        public void DeviceIsStoredReadModifiedAndDeleted()
        {
            // The count is checked relative to this baseline because other records may already be
            // stored.
            uint before = NumDevices();
            BT_DEVICE device = Device("Jörg's desk phone", PhoneAddress);
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_AddDevice(ref device));
            try
            {
                Assert.Equal(before + 1, NumDevices());
                // Adding the same record a second time is refused because its name already exists.
                Assert.Equal(LRDBTERR.LRDBTERR_BT_CONF_DEVICE_NAME_ALREADY_EXISTS, GARSAVEL_BT_AddDevice(ref device));

                BT_DEVICE read = new BT_DEVICE();
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetDevice("Jörg's desk phone", ref read));
                Assert.Equal("Jörg's desk phone", read.deviceName);
                Assert.Equal(device.deviceAddress.address, read.deviceAddress.address);
                Assert.Equal(device.deviceClass, read.deviceClass);
                // autoConnect 1 comes from the Device fixture.
                Assert.Equal(1u, read.autoConnect);

                BT_SERVICE service = Service("Série", BT_SERVICE_TYPE.SERVICE_SerialPort, 3);
                GARSAVEL_BT_AddRemoteService("Jörg's desk phone", ref service);
                // count goes in as capacity and comes back as the number of records written. The
                // new device is expected to be the last filled entry, carrying the one service
                // just added.
                BT_DEVICE[] all = new BT_DEVICE[BT_SDK_NUM_DEVICES];
                uint count = (uint)all.Length;
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetAllDevices(ref all, ref count));
                BT_DEVICE listed = all[..(int)count][^1];
                Assert.Equal("Jörg's desk phone", listed.deviceName);
                Assert.Equal(1u, listed.numServices);

                device.deviceName = "Hall Phone";
                device.autoConnect = 0;
                // ModifyDevice is keyed by the old name, so writing the changed record renames it.
                // The old name is then not found, autoConnect reads 0, the service stays attached
                // and the count is unchanged.
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_ModifyDevice("Jörg's desk phone", ref device));
                Assert.Equal(LRDBTERR.LRDBTERR_BT_CONF_DEVICE_NAME_INVALID, GARSAVEL_BT_GetDevice("Jörg's desk phone", ref read));
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetDevice("Hall Phone", ref read));
                Assert.Equal(0u, read.autoConnect);
                Assert.Equal(1u, read.numServices);
                Assert.Equal(before + 1, NumDevices());
            }
            finally
            {
                // Both names are deleted because an assertion may fail before or after the rename.
                // The result of deleting an absent name is ignored.
                GARSAVEL_BT_DeleteDevice("Jörg's desk phone");
                GARSAVEL_BT_DeleteDevice("Hall Phone");
            }
            Assert.Equal(before, NumDevices());
        }

        [Fact]
        public void StoredNameIsFoundByAddress()
        {
            BT_DEVICE device = Device("Jörg's desk phone", PhoneAddress);
            GARSAVEL_BT_AddDevice(ref device);
            try
            {
                string name = "";
                // The stored record is looked up by its address, and an address with no record
                // gets its own error code.
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetStoredRemoteDeviceName(Address(PhoneAddress), ref name));
                Assert.Equal("Jörg's desk phone", name);
                Assert.Equal(LRDBTERR.LRDBTERR_BT_CONF_DEVICE_ADDRESS_DOESNT_EXIST, GARSAVEL_BT_GetStoredRemoteDeviceName(Address("00:00:00:00:00:01"), ref name));
            }
            finally
            {
                GARSAVEL_BT_DeleteDevice("Jörg's desk phone");
            }
        }

        [Fact]
        public void RemoteServicesAreAddedReadModifiedAndDeleted()
        {
            BT_DEVICE device = Device("Jörg's desk phone", PhoneAddress);
            GARSAVEL_BT_AddDevice(ref device);
            try
            {
                BT_SERVICE serial = Service("Série", BT_SERVICE_TYPE.SERVICE_SerialPort, 3);
                BT_SERVICE push = Service("Push", BT_SERVICE_TYPE.SERVICE_OBEXObjectPush, 0);
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_AddRemoteService("Jörg's desk phone", ref serial));
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_AddRemoteService("Jörg's desk phone", ref push));
                BT_SERVICE pushAgain = Service("Push 2", BT_SERVICE_TYPE.SERVICE_OBEXObjectPush, 0);
                // A second service of a type the device already has is refused, even under a new
                // name.
                Assert.Equal(LRDBTERR.LRDBTERR_BT_CONF_SERVICE_TYPE_EXISTS, GARSAVEL_BT_AddRemoteService("Jörg's desk phone", ref pushAgain));

                BT_SERVICE[] services = new BT_SERVICE[BT_SDK_NUM_SERVICES];
                uint count = (uint)services.Length;
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetAllRemoteServices("Jörg's desk phone", ref services, ref count));
                Assert.Equal(2u, count);
                // Services come back in the order they were added.
                Assert.Equal(new[] { "Série", "Push" }, new[] { services[0].serviceName, services[1].serviceName });

                BT_SERVICE read = new BT_SERVICE();
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetRemoteServiceByName("Jörg's desk phone", "Série", ref read));
                // isEnabled 1 and port 3 come from the Service fixture call above.
                Assert.Equal((BT_SERVICE_TYPE.SERVICE_SerialPort, 3u, 1u), (read.serviceType, read.portID, read.isEnabled));
                read = new BT_SERVICE();
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetRemoteServiceByType("Jörg's desk phone", BT_SERVICE_TYPE.SERVICE_OBEXObjectPush, ref read));
                Assert.Equal("Push", read.serviceName);

                serial.serviceName = "Série B";
                serial.portID = 4;
                // The service is renamed by passing its old name along with the changed struct by
                // value. It is then found under the new name with port 4.
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_ModifyRemoteServiceByName("Jörg's desk phone", "Série", serial));
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetRemoteServiceByName("Jörg's desk phone", "Série B", ref read));
                Assert.Equal(4u, read.portID);

                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_DeleteRemoteServiceByName("Jörg's desk phone", "Série B"));
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_DeleteRemoteServiceByType("Jörg's desk phone", BT_SERVICE_TYPE.SERVICE_OBEXObjectPush));
                // Deleting a type that is no longer present fails with the type-invalid code.
                Assert.Equal(LRDBTERR.LRDBTERR_BT_CONF_SERVICE_TYPE_INVALID, GARSAVEL_BT_DeleteRemoteServiceByType("Jörg's desk phone", BT_SERVICE_TYPE.SERVICE_OBEXObjectPush));
                // count must be reset to capacity because the earlier list call overwrote it with
                // 2. The list is then empty.
                count = (uint)services.Length;
                GARSAVEL_BT_GetAllRemoteServices("Jörg's desk phone", ref services, ref count);
                Assert.Equal(0u, count);
            }
            finally
            {
                GARSAVEL_BT_DeleteDevice("Jörg's desk phone");
            }
        }

        [Fact]
        public void SerialPortServerIsAddedStartedStoppedAndRemoved()
        {
            // A 70-character name and a 200-character path: the record is modified and read back whole.
            string console = "Console of the Bäckerei bench, kept for the long-running serial logger";
            BT_SERVICE server = Service(console, BT_SERVICE_TYPE.SERVICE_SerialPort, 5);
            string path = "/var/spool/bänk/" + new string('p', 184);
            server.filePath = path;
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_AddSerialPortServer(ref server));
            // Virtual port 6 is created so the server, moved from port 5 to 6 below, has a port to
            // claim. Starting the server is expected to mark that port in use.
            GARSAVEL_BT_AddVirtualCOMPort(6);
            try
            {
                BT_SERVICE[] services = new BT_SERVICE[BT_SDK_NUM_SERVICES];
                uint count = (uint)services.Length;
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetAllLocalServices(ref services, ref count));
                Assert.Equal(1u, count);
                Assert.Equal(console, services[0].serviceName);

                BT_SERVICE read = new BT_SERVICE();
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetLocalServiceByName(console, ref read));
                Assert.Equal(5u, read.portID);
                // state is seeded with CONNECTED so the DOWN check proves the call wrote it. A
                // server that was added but not started reads down.
                BT_MODULE_STATE state = BT_MODULE_STATE.STATE_CONNECTED;
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetLocalServiceState(console, ref state));
                Assert.Equal(BT_MODULE_STATE.STATE_DOWN, state);

                read.portID = 6;
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_ModifyLocalServiceByName(console, ref read));
                GARSAVEL_BT_GetLocalServiceByName(console, ref read);
                Assert.Equal((6u, console, path), (read.portID, read.serviceName, read.filePath));

                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_StartServerByName(console));
                // Starting twice is refused, and a started server reads not connected.
                Assert.Equal(LRDBTERR.LRDBTERR_API_LOCAL_SERVICE_ALREADY_INITIALIZED, GARSAVEL_BT_StartServerByName(console));
                GARSAVEL_BT_GetLocalServiceState(console, ref state);
                Assert.Equal(BT_MODULE_STATE.STATE_NOT_CONNECTED, state);
                // An array of one is enough because port 6 is expected to be the only virtual port
                // at this point.
                BT_SERIAL_INFO[] serial = new BT_SERIAL_INFO[1];
                count = 1;
                GARSAVEL_BT_GetSerialPorts(ref serial, ref count);
                Assert.Equal(1u, serial[0].inUse);
                // A port held by a running server cannot be removed.
                Assert.Equal(LRDBTERR.LRDBTERR_API_COM_PORT_IN_USE, GARSAVEL_BT_RemoveVirtualCOMPort(6));

                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_StopServerByName(console));
                // After stopping, a second stop is refused and the state is back to down.
                Assert.Equal(LRDBTERR.LRDBTERR_API_LOCAL_SERVICE_NOT_INITIALIZED, GARSAVEL_BT_StopServerByName(console));
                GARSAVEL_BT_GetLocalServiceState(console, ref state);
                Assert.Equal(BT_MODULE_STATE.STATE_DOWN, state);
            }
            finally
            {
                // The server is removed first and port 6 after it.
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_RemoveSerialPortServer(console));
                GARSAVEL_BT_RemoveVirtualCOMPort(6);
            }
            // Once the server is removed, its name is unknown to start.
            Assert.Equal(LRDBTERR.LRDBTERR_BT_CONF_SERVICE_NAME_INVALID, GARSAVEL_BT_StartServerByName(console));
        }

        [Fact]
        public void ServicesOfADeviceNeverStoredAreAnError()
        {
            BT_SERVICE[] services = new BT_SERVICE[BT_SDK_NUM_SERVICES];
            uint count = (uint)services.Length;
            // A failed listing sets count to 0 rather than leaving the capacity that was passed
            // in.
            Assert.Equal(LRDBTERR.LRDBTERR_BT_CONF_DEVICE_NAME_INVALID, GARSAVEL_BT_GetAllRemoteServices("Never Stored", ref services, ref count));
            Assert.Equal(0u, count);
        }

        [Fact]
        public void FailedReadsLeaveTheCallersRecordAsItWas()
        {
            BT_DEVICE device = Device("Kept", PhoneAddress);
            // A failed device or service lookup leaves the caller's struct as it was, so the
            // values seeded by the fixtures survive.
            Assert.Equal(LRDBTERR.LRDBTERR_BT_CONF_DEVICE_NAME_INVALID, GARSAVEL_BT_GetDevice("Never Stored", ref device));
            Assert.Equal("Kept", device.deviceName);
            Assert.Equal(1u, device.autoConnect);

            BT_SERVICE service = Service("Kept", BT_SERVICE_TYPE.SERVICE_SerialPort, 8);
            Assert.Equal(LRDBTERR.LRDBTERR_BT_CONF_SERVICE_NAME_INVALID, GARSAVEL_BT_GetLocalServiceByName("Never Added", ref service));
            Assert.Equal(("Kept", 8u), (service.serviceName, service.portID));
        }
    }
}
