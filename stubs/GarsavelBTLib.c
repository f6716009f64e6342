/*
 * GarsavelBTLib.c - a stand-in for GarsavelBTLib.dll, the native SDK library of the Bluetooth
 * radio module that src/SDKBT.cs wraps. The module and its library can't be had here, so this
 * plain C file takes their place: there is no radio, and the devices in range are the lines of a
 * peers file (the path in GARSAVEL_BT_PEERS, else peers.txt in the working directory), read afresh
 * at each call that needs it. All state lives in memory for the life of the process.
 *
 * It exports exactly the entry points that SDKBT.cs declares, with the argument forms SDKBT.cs
 * passes, returns the LRDBTERR codes of SDKBT.cs, and reads and writes the byte layouts that
 * SDKBT.cs decodes. The build writes it as GarsavelBTLib.dll.so next to each program that runs
 * the wrapper (stubs/GarsavelBTLib.targets).
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

enum {
    LRDBTERR_SUCCESS = 0,
    LRDBTERR_BT_SBT_SERVICE_DISABLED = 258,
    LRDBTERR_BT_SBT_SERVICE_DISABLED_ALREADY = 260,
    LRDBTERR_BT_SBT_SERVICE_ENABLED = 261,
    LRDBTERR_BT_SBT_SERVICE_ENABLED_ALREADY = 263,
    LRDBTERR_SDK_SOR_NOT_REGISTERED_WITH_SERVICE = 351,
    LRDBTERR_BT_CONF_DEVICE_NAME_NULL = 409,
    LRDBTERR_BT_CONF_DEVICE_NAME_INVALID = 410,
    LRDBTERR_BT_CONF_DEVICE_NAME_ALREADY_EXISTS = 411,
    LRDBTERR_BT_CONF_DEVICE_ADDRESS_ALREADY_EXISTS = 412,
    LRDBTERR_BT_CONF_DEVICE_ADDRESS_DOESNT_EXIST = 413,
    LRDBTERR_BT_CONF_DEVICES_MAX_NUM_STORED = 414,
    LRDBTERR_BT_CONF_SERVICE_CREATE_KEY_FAIL = 415,
    LRDBTERR_BT_CONF_SERVICE_NAME_INVALID = 416,
    LRDBTERR_BT_CONF_SERVICE_NAME_NULL = 417,
    LRDBTERR_BT_CONF_SERVICE_NAME_ALREADY_EXISTS = 418,
    LRDBTERR_BT_CONF_SERVICE_TYPE_INVALID = 423,
    LRDBTERR_BT_CONF_SERVICE_TYPE_EXISTS = 424,
    LRDBTERR_API_BTGAP_INVALID_PARAMETER = 501,
    LRDBTERR_API_STACK_ALREADY_OPEN = 502,
    LRDBTERR_API_GET_REMOTE_DEVICE_NAME_FAILED = 511,
    LRDBTERR_API_INQUIRY_START_FAILED = 516,
    LRDBTERR_API_INQUIRY_CANCEL_FAILED = 517,
    LRDBTERR_API_BONDING_START_FAILED = 518,
    LRDBTERR_API_BONDING_CANCEL_FAILED = 519,
    LRDBTERR_API_DEVICE_ALREADY_BONDED = 521,
    LRDBTERR_API_SERVICE_CONNECT_FAILED = 522,
    LRDBTERR_API_SERVICE_NOT_CONNECTED = 524,
    LRDBTERR_API_SERVICE_ALREADY_CONNECTED = 525,
    LRDBTERR_API_LOCAL_SERVICE_START_FAILED = 526,
    LRDBTERR_API_LOCAL_SERVICE_NOT_INITIALIZED = 528,
    LRDBTERR_API_LOCAL_SERVICE_ALREADY_INITIALIZED = 529,
    LRDBTERR_API_SEND_FILE_FAILED = 531,
    LRDBTERR_API_GET_FILE_FAILED = 532,
    LRDBTERR_API_SET_DIRECTORY_FAILED = 533,
    LRDBTERR_API_TRANSFER_IN_PROGRESS = 534,
    LRDBTERR_API_COM_PORT_IN_USE = 537,
    LRDBTERR_API_COM_PORT_INVALID = 538,
    LRDBTERR_SDK_ADDRESS_STRING_INVALID = 602,
    LRDBTERR_SDK_DEVICE_NAME_EMPTY = 605,
    LRDBTERR_SDK_SERVICE_NOT_SUPPORTED = 611,
    LRDBTERR_SDK_COM_PORT_ALREADY_EXISTS = 613,
    LRDBTERR_SDK_FILE_NAME_NULL = 618,
    LRDBTERR_API_SDP_SEARCH_NO_RECORDS_FOUND = 703,
    LRDBTERR_API_SDP_DEVICE_CONNECTION_FAILED = 705,
    LRDBTERR_API_BT_RSSI_FAILED = 904,
    LRDBTERR_SDK_BT_CALLBACK_NULL = 1005
};

enum { STATE_DOWN = 0, STATE_NOT_CONNECTED = 1, STATE_CONNECTED = 2 };
enum { CONNECTED_REMOTE_SERVICE = 0, DISCONNECTED_REMOTE_SERVICE = 1 };
enum { INQUIRY_STANDARD = 0, INQUIRY_RSSI = 1, INQUIRY_EXTENDED = 2 };
enum { HCI_VER_2_1 = 4, LMP_VER_2_1 = 4, BT_RADIOCHIPSET_LRDBT830 = 100, FIRMWARE = 0x0301 };
enum { SERVICE_SerialPort = 0x1101, SERVICE_OBEXObjectPush = 0x1105, SERVICE_OBEXFileTransfer = 0x1106 };

#define NAME_LEN 255
#define NUM_DEVICES 30
#define NUM_SERVICES 20
#define NUM_CONNECTIONS 10
#define MAX_VIRTUAL_PORTS 10
#define SERVICE_CLASS_NUMBER 65
#define MAX_FILES 32
#define MAX_PEERS 64
#define PATH_LEN 1024

typedef struct { unsigned char address[6]; unsigned char reserved[2]; } BT_ADDRESS;
typedef struct { unsigned char class0, class1, class2, reserved; } BT_DEVICE_CLASS;

typedef struct {
    char name[NAME_LEN];
    BT_ADDRESS address;
    unsigned int autoConnect;
    unsigned int numServices;
    BT_DEVICE_CLASS deviceClass;
    unsigned char reserved[20];
} BT_DEVICE;
_Static_assert(sizeof(BT_DEVICE) == 296, "device record");

typedef struct { BT_DEVICE device; unsigned int bondingResult; } BT_BONDING_RESULT;
_Static_assert(sizeof(BT_BONDING_RESULT) == 300, "bonding result");

typedef struct {
    unsigned int autoConnect;
    unsigned int isEnabled;
    char filePath[NAME_LEN];
    unsigned int portID;
    int serviceType;
    char serviceName[NAME_LEN];
    unsigned int reserved[4];
} BT_SERVICE;
_Static_assert(sizeof(BT_SERVICE) == 544, "service record");

typedef struct {
    int rssi;
    char name[NAME_LEN];
    BT_ADDRESS address;
    unsigned int isPared;
    unsigned int isConnected;
    unsigned int numConnections;
    char connectedService[NUM_CONNECTIONS][NAME_LEN];
    unsigned int isInitiatedConnection[NUM_CONNECTIONS];
} BT_REMOTE_DEVICE_STATUS;
_Static_assert(sizeof(BT_REMOTE_DEVICE_STATUS) == 2872, "remote device status");

typedef struct {
    char serviceName[NAME_LEN];
    int statusChange;
    BT_REMOTE_DEVICE_STATUS status;
} BT_CONNECTION_STATUS;
_Static_assert(sizeof(BT_CONNECTION_STATUS) == 3132, "connection status");

typedef struct { int serviceType; unsigned short serviceUUID; } SDP_SERVICE_TYPE;

typedef struct {
    char name[NAME_LEN];
    BT_ADDRESS address;
    BT_DEVICE_CLASS deviceClass;
    unsigned int numSDPResults;
    SDP_SERVICE_TYPE services[SERVICE_CLASS_NUMBER];
    int RSSI;
    unsigned char extendedInquiryResponse[240];
} BT_INQUIRY_RESULT;
_Static_assert(sizeof(BT_INQUIRY_RESULT) == 1036, "inquiry record");

typedef struct {
    unsigned int numDevices;
    unsigned int inquiryComplete;
    BT_INQUIRY_RESULT results[NUM_DEVICES];
} BT_INQUIRY_RESULTS;
_Static_assert(sizeof(BT_INQUIRY_RESULTS) == 31088, "inquiry results");

typedef struct {
    int moduleState;
    BT_ADDRESS address;
    int HCIVersion;
    int LMPVersion;
    int radioType;
    unsigned int firmware;
} BT_LOCAL_DEVICE_STATUS;
_Static_assert(sizeof(BT_LOCAL_DEVICE_STATUS) == 28, "local device status");

typedef struct {
    unsigned int DirectoryEntry;
    unsigned int NameLength;
    unsigned int FileSize;
    char Name[NAME_LEN];
} BT_FTP_DIRECTORY_ENTRY;

typedef struct {
    unsigned int requestCompleted;
    unsigned int changeDirectorySuccess;
    unsigned int parentDirectory;
    char directoryName[NAME_LEN];
    unsigned int numberDirectoryEntries;
    BT_FTP_DIRECTORY_ENTRY entries[MAX_FILES];
} BT_FTP_DIRECTORY_RESULT;
_Static_assert(sizeof(BT_FTP_DIRECTORY_RESULT) == 8848, "directory result");

typedef struct { unsigned int portNumber, portType, inUse; } BT_SERIAL_INFO;
_Static_assert(sizeof(BT_SERIAL_INFO) == 12, "serial port info");

typedef void (*BT_CALLBACK)(void *record, unsigned int callbackParameter);

/* A device in range: one line of the peers file. */
typedef struct {
    BT_ADDRESS address;
    char name[NAME_LEN + 1];
    unsigned char deviceClass[3];
    int rssi;
    int services[SERVICE_CLASS_NUMBER];
    int numServices;
    char folder[PATH_LEN];
} PEER;

/* A stored device, with its remote services, its connections and its current FTP folder. */
typedef struct {
    BT_DEVICE record;
    BT_SERVICE services[NUM_SERVICES];
    int numServices;
    char connected[NUM_CONNECTIONS][NAME_LEN + 1];
    int numConnected;
    char ftpFolder[PATH_LEN];
} STORED_DEVICE;

/* A callback due later, on a thread of its own. prepare, where set, fills the record when it is
   due and returns 0 when it is no longer wanted. */
typedef struct DELIVERY {
    BT_CALLBACK callback;
    unsigned int parameter;
    unsigned int delayMs;
    unsigned int id;
    int mode;
    int (*prepare)(struct DELIVERY *delivery);
    void *record;
} DELIVERY;

static pthread_mutex_t stateLock = PTHREAD_MUTEX_INITIALIZER;
static int initialized;
static char localName[256];
static BT_DEVICE_CLASS localClass;
static int discoverableMode, connectableMode, pairableMode;
static int bluetoothEnabled = 1;
static int registeredWithStack;
static const BT_ADDRESS localAddress = { { 0x00, 0x16, 0xA4, 0x0B, 0x7E, 0x51 }, { 0, 0 } };

static unsigned int virtualPorts[MAX_VIRTUAL_PORTS];
static int numVirtualPorts;

static STORED_DEVICE devices[NUM_DEVICES];
static int numDevices;
static BT_SERVICE localServices[NUM_SERVICES];
static int localStarted[NUM_SERVICES];
static int numLocalServices;

static PEER peers[MAX_PEERS];
static int numPeers;
static BT_ADDRESS bonded[MAX_PEERS];
static int numBonded;

static int inquiryRunning;
static unsigned int inquiryId;
static int bondingPending;
static unsigned int bondingId;
static BT_ADDRESS bondingAddress;
static BT_CALLBACK statusCallback;
static unsigned int statusParameter;
static int transferRunning;

static void enter(void)
{
    pthread_mutex_lock(&stateLock);
    if (!initialized) {
        gethostname(localName, sizeof(localName) - 1);
        initialized = 1;
    }
}

static void leave(void)
{
    pthread_mutex_unlock(&stateLock);
}

/* Copies an incoming name, which may lack its NUL, into a zeroed field of 256 bytes. */
static void take_name(char *field, const char *name)
{
    memset(field, 0, NAME_LEN + 1);
    if (name)
        memcpy(field, name, strnlen(name, NAME_LEN));
}

/* Copies an incoming name into a record's 255-byte field, which has no room for take_name's NUL. */
static void take_field(char *field, const char *name)
{
    char taken[NAME_LEN + 1];
    take_name(taken, name);
    memcpy(field, taken, NAME_LEN);
}

static int same_name(const char *field, const char *name)
{
    char a[NAME_LEN + 1], b[NAME_LEN + 1];
    take_name(a, field);
    take_name(b, name);
    return strcmp(a, b) == 0;
}

static int same_address(const BT_ADDRESS *a, const BT_ADDRESS *b)
{
    return memcmp(a->address, b->address, 6) == 0;
}

static void join(char *out, const char *folder, const char *name)
{
    if (folder[0])
        snprintf(out, PATH_LEN, "%s/%s", folder, name);
    else
        snprintf(out, PATH_LEN, "%s", name);
}

static int parse_address(const char *text, size_t length, BT_ADDRESS *address)
{
    BT_ADDRESS parsed;
    memset(&parsed, 0, sizeof(parsed));
    if (length != 17)
        return 0;
    for (int i = 0; i < 6; i++) {
        const char *pair = text + i * 3;
        if (!isxdigit((unsigned char)pair[0]) || !isxdigit((unsigned char)pair[1]))
            return 0;
        if (i < 5 && pair[2] != ':')
            return 0;
        char hex[3] = { pair[0], pair[1], 0 };
        parsed.address[i] = (unsigned char)strtoul(hex, NULL, 16);
    }
    *address = parsed;
    return 1;
}

static char *next_field(char **line)
{
    char *field = *line;
    char *end = strchr(field, ';');
    if (end) {
        *end = 0;
        *line = end + 1;
    } else {
        *line = field + strlen(field);
    }
    return field;
}

/* Reads the peers file afresh: address;name;class;rssi;services;folder. */
static void load_peers(void)
{
    const char *path = getenv("GARSAVEL_BT_PEERS");
    char line[4096];
    FILE *file = fopen(path && path[0] ? path : "peers.txt", "r");

    numPeers = 0;
    if (!file)
        return;
    while (numPeers < MAX_PEERS && fgets(line, sizeof(line), file)) {
        PEER *peer = &peers[numPeers];
        char *rest = line;
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == 0 || line[0] == '#')
            continue;
        memset(peer, 0, sizeof(*peer));
        char *address = next_field(&rest);
        if (!parse_address(address, strlen(address), &peer->address))
            continue;
        take_name(peer->name, next_field(&rest));
        unsigned long deviceClass = strtoul(next_field(&rest), NULL, 16);
        peer->deviceClass[0] = (unsigned char)(deviceClass >> 16);
        peer->deviceClass[1] = (unsigned char)(deviceClass >> 8);
        peer->deviceClass[2] = (unsigned char)deviceClass;
        peer->rssi = atoi(next_field(&rest));
        char *services = next_field(&rest);
        for (char *uuid = strtok(services, ","); uuid && peer->numServices < SERVICE_CLASS_NUMBER; uuid = strtok(NULL, ","))
            peer->services[peer->numServices++] = (int)strtol(uuid, NULL, 16);
        snprintf(peer->folder, PATH_LEN, "%s", next_field(&rest));
        numPeers++;
    }
    fclose(file);
}

static PEER *find_peer(const BT_ADDRESS *address)
{
    load_peers();
    for (int i = 0; i < numPeers; i++)
        if (same_address(&peers[i].address, address))
            return &peers[i];
    return NULL;
}

static int peer_has_service(const PEER *peer, int serviceType)
{
    for (int i = 0; i < peer->numServices; i++)
        if (peer->services[i] == serviceType)
            return 1;
    return 0;
}

static int is_bonded(const BT_ADDRESS *address)
{
    for (int i = 0; i < numBonded; i++)
        if (same_address(&bonded[i], address))
            return 1;
    return 0;
}

static STORED_DEVICE *find_device(const char *name)
{
    for (int i = 0; i < numDevices; i++)
        if (same_name(devices[i].record.name, name))
            return &devices[i];
    return NULL;
}

static BT_SERVICE *find_service(BT_SERVICE *services, int count, const char *name)
{
    for (int i = 0; i < count; i++)
        if (same_name(services[i].serviceName, name))
            return &services[i];
    return NULL;
}

static void *deliver(void *argument)
{
    DELIVERY *delivery = argument;
    usleep(delivery->delayMs * 1000);
    if (!delivery->prepare || delivery->prepare(delivery))
        delivery->callback(delivery->record, delivery->parameter);
    free(delivery->record);
    free(delivery);
    return NULL;
}

static void start_thread(void *(*run)(void *), void *argument)
{
    pthread_t thread;
    pthread_attr_t attributes;
    pthread_attr_init(&attributes);
    pthread_attr_setdetachstate(&attributes, PTHREAD_CREATE_DETACHED);
    pthread_create(&thread, &attributes, run, argument);
    pthread_attr_destroy(&attributes);
}

/* Hands a record to a callback on a new detached thread, after delayMs. A caller holding the state
   lock may still set id and mode on the delivery it returns: prepare reads them under that lock. */
static DELIVERY *start_delivery(BT_CALLBACK callback, unsigned int parameter, size_t size, unsigned int delayMs,
                                int (*prepare)(DELIVERY *), const void *record)
{
    DELIVERY *delivery = calloc(1, sizeof(DELIVERY));

    delivery->callback = callback;
    delivery->parameter = parameter;
    delivery->delayMs = delayMs;
    delivery->prepare = prepare;
    delivery->record = calloc(1, size);
    if (record)
        memcpy(delivery->record, record, size);
    start_thread(deliver, delivery);
    return delivery;
}

static int port_in_use(unsigned int port)
{
    for (int i = 0; i < numLocalServices; i++)
        if (localStarted[i] && localServices[i].portID == port)
            return 1;
    for (int d = 0; d < numDevices; d++)
        for (int c = 0; c < devices[d].numConnected; c++) {
            BT_SERVICE *service = find_service(devices[d].services, devices[d].numServices, devices[d].connected[c]);
            if (service && service->portID == port)
                return 1;
        }
    return 0;
}

static int any_connection(void)
{
    for (int i = 0; i < numDevices; i++)
        if (devices[i].numConnected > 0)
            return 1;
    return 0;
}

/* ---- Local adapter ---- */

int GARSAVEL_BT_SetLocalDeviceName(const char *name)
{
    char field[NAME_LEN + 1];
    take_name(field, name);
    if (field[0] == 0)
        return LRDBTERR_SDK_DEVICE_NAME_EMPTY;
    enter();
    memset(localName, 0, sizeof(localName));
    strcpy(localName, field);
    leave();
    return LRDBTERR_SUCCESS;
}

int GARSAVEL_BT_GetLocalDeviceName(char *name)
{
    enter();
    memcpy(name, localName, sizeof(localName));
    leave();
    return LRDBTERR_SUCCESS;
}

int GARSAVEL_BT_SetLocalDeviceClass(BT_DEVICE_CLASS deviceClass)
{
    enter();
    localClass = deviceClass;
    leave();
    return LRDBTERR_SUCCESS;
}

int GARSAVEL_BT_GetLocalDeviceClass(BT_DEVICE_CLASS *deviceClass)
{
    enter();
    *deviceClass = localClass;
    leave();
    return LRDBTERR_SUCCESS;
}

/* Keeps a radio mode that its call found valid. */
static int keep_mode(int *slot, int mode, int valid)
{
    if (!valid)
        return LRDBTERR_API_BTGAP_INVALID_PARAMETER;
    enter();
    *slot = mode;
    leave();
    return LRDBTERR_SUCCESS;
}

int GARSAVEL_BT_SetDiscoverability(int mode, unsigned long long timeout)
{
    return keep_mode(&discoverableMode, mode, mode == 0
        || (mode == 1 && timeout >= 31 && timeout <= 60)
        || (mode == 2 && (timeout == 0 || (timeout >= 31 && timeout <= 86400))));
}

int GARSAVEL_BT_SetConnectability(int mode)
{
    return keep_mode(&connectableMode, mode, mode >= 0 && mode <= 1);
}

int GARSAVEL_BT_SetPairableIOControl(int mode)
{
    return keep_mode(&pairableMode, mode, mode >= 0 && mode <= 4);
}

/* Sets a flag of the adapter; unchanged is the result when it held that value already. */
static int set_flag(int *flag, int value, int unchanged)
{
    int result = unchanged;
    enter();
    if (*flag != value) {
        *flag = value;
        result = LRDBTERR_SUCCESS;
    }
    leave();
    return result;
}

int GARSAVEL_BT_EnableBluetooth(void)
{
    return set_flag(&bluetoothEnabled, 1, LRDBTERR_BT_SBT_SERVICE_ENABLED_ALREADY);
}

int GARSAVEL_BT_DisableBluetooth(void)
{
    return set_flag(&bluetoothEnabled, 0, LRDBTERR_BT_SBT_SERVICE_DISABLED_ALREADY);
}

int GARSAVEL_BT_IsBluetoothEnabled(void)
{
    enter();
    int result = bluetoothEnabled ? LRDBTERR_BT_SBT_SERVICE_ENABLED : LRDBTERR_BT_SBT_SERVICE_DISABLED;
    leave();
    return result;
}

int GARSAVEL_BT_RegisterWithStack(void)
{
    return set_flag(&registeredWithStack, 1, LRDBTERR_API_STACK_ALREADY_OPEN);
}

int GARSAVEL_BT_DeregisterWithStack(void)
{
    return set_flag(&registeredWithStack, 0, LRDBTERR_SDK_SOR_NOT_REGISTERED_WITH_SERVICE);
}

int GARSAVEL_BT_GetLocalDeviceStatus(unsigned char *status)
{
    BT_LOCAL_DEVICE_STATUS local;
    enter();
    local.moduleState = !bluetoothEnabled ? STATE_DOWN : any_connection() ? STATE_CONNECTED : STATE_NOT_CONNECTED;
    leave();
    local.address = localAddress;
    local.HCIVersion = HCI_VER_2_1;
    local.LMPVersion = LMP_VER_2_1;
    local.radioType = BT_RADIOCHIPSET_LRDBT830;
    local.firmware = FIRMWARE;
    memcpy(status, &local, sizeof(local));
    return LRDBTERR_SUCCESS;
}

int GARSAVEL_BT_GetStackVersions(char *apiVersion, char *sdkVersion)
{
    snprintf(apiVersion, 32, "API 3.1.0 stand-in");
    snprintf(sdkVersion, 32, "SDK 3.1.0 stand-in");
    return LRDBTERR_SUCCESS;
}

int GARSAVEL_BT_StrToBdAddr(const char *text, BT_ADDRESS *address)
{
    if (!parse_address(text, strnlen(text, 18), address))
        return LRDBTERR_SDK_ADDRESS_STRING_INVALID;
    return LRDBTERR_SUCCESS;
}

int GARSAVEL_BT_BdAddrToStr(BT_ADDRESS address, char *text)
{
    const unsigned char *a = address.address;
    snprintf(text, 18, "%02X:%02X:%02X:%02X:%02X:%02X", a[0], a[1], a[2], a[3], a[4], a[5]);
    return LRDBTERR_SUCCESS;
}

int GARSAVEL_BT_AddVirtualCOMPort(unsigned int port)
{
    int result = LRDBTERR_SUCCESS;
    if (port < 1 || port > 255)
        return LRDBTERR_API_COM_PORT_INVALID;
    enter();
    for (int i = 0; i < numVirtualPorts; i++)
        if (virtualPorts[i] == port)
            result = LRDBTERR_SDK_COM_PORT_ALREADY_EXISTS;
    if (result == LRDBTERR_SUCCESS && numVirtualPorts == MAX_VIRTUAL_PORTS)
        result = LRDBTERR_API_COM_PORT_INVALID;
    if (result == LRDBTERR_SUCCESS)
        virtualPorts[numVirtualPorts++] = port;
    leave();
    return result;
}

int GARSAVEL_BT_RemoveVirtualCOMPort(unsigned int port)
{
    int result = LRDBTERR_API_COM_PORT_INVALID;
    enter();
    for (int i = 0; i < numVirtualPorts; i++) {
        if (virtualPorts[i] != port)
            continue;
        if (port_in_use(port)) {
            result = LRDBTERR_API_COM_PORT_IN_USE;
            break;
        }
        memmove(&virtualPorts[i], &virtualPorts[i + 1], (numVirtualPorts - i - 1) * sizeof(unsigned int));
        numVirtualPorts--;
        result = LRDBTERR_SUCCESS;
        break;
    }
    leave();
    return result;
}

int GARSAVEL_BT_GetVirtualCOMPorts(unsigned int *ports, unsigned int *count)
{
    unsigned int written = 0;
    enter();
    for (; written < *count && written < (unsigned int)numVirtualPorts; written++)
        ports[written] = virtualPorts[written];
    leave();
    *count = written;
    return LRDBTERR_SUCCESS;
}

int GARSAVEL_BT_GetSerialPorts(BT_SERIAL_INFO *info, unsigned int *count)
{
    unsigned int written = 0;
    enter();
    for (; written < *count && written < (unsigned int)numVirtualPorts; written++) {
        info[written].portNumber = virtualPorts[written];
        info[written].portType = 1;
        info[written].inUse = (unsigned int)port_in_use(virtualPorts[written]);
    }
    leave();
    *count = written;
    return LRDBTERR_SUCCESS;
}

/* ---- Stored devices and services ---- */

/* The rules for a device record stored as self (NULL for a new one). */
static int check_device(const BT_DEVICE *record, const STORED_DEVICE *self)
{
    if (record->name[0] == 0)
        return LRDBTERR_BT_CONF_DEVICE_NAME_NULL;
    for (int i = 0; i < numDevices; i++) {
        if (&devices[i] == self)
            continue;
        if (same_name(devices[i].record.name, record->name))
            return LRDBTERR_BT_CONF_DEVICE_NAME_ALREADY_EXISTS;
        if (same_address(&devices[i].record.address, &record->address))
            return LRDBTERR_BT_CONF_DEVICE_ADDRESS_ALREADY_EXISTS;
    }
    return LRDBTERR_SUCCESS;
}

/* The rules for a service record stored as self (NULL for a new one) in a list. */
static int check_service(const BT_SERVICE *services, int count, const BT_SERVICE *service, const BT_SERVICE *self, int typesUnique)
{
    if (service->serviceName[0] == 0)
        return LRDBTERR_BT_CONF_SERVICE_NAME_NULL;
    for (int i = 0; i < count; i++) {
        if (&services[i] == self)
            continue;
        if (same_name(services[i].serviceName, service->serviceName))
            return LRDBTERR_BT_CONF_SERVICE_NAME_ALREADY_EXISTS;
        if (typesUnique && services[i].serviceType == service->serviceType)
            return LRDBTERR_BT_CONF_SERVICE_TYPE_EXISTS;
    }
    if (!self && count == NUM_SERVICES)
        return LRDBTERR_BT_CONF_SERVICE_CREATE_KEY_FAIL;
    return LRDBTERR_SUCCESS;
}

static void store_service(BT_SERVICE *stored, const BT_SERVICE *record)
{
    *stored = *record;
    take_field(stored->serviceName, stored->serviceName);
}

static void read_device(const STORED_DEVICE *device, BT_DEVICE *record)
{
    *record = device->record;
    record->numServices = (unsigned int)device->numServices;
}

int GARSAVEL_BT_GetNumDevices(unsigned int *count)
{
    enter();
    *count = (unsigned int)numDevices;
    leave();
    return LRDBTERR_SUCCESS;
}

int GARSAVEL_BT_GetDevice(const char *name, BT_DEVICE *record)
{
    int result = LRDBTERR_BT_CONF_DEVICE_NAME_INVALID;
    enter();
    STORED_DEVICE *device = find_device(name);
    if (device) {
        read_device(device, record);
        result = LRDBTERR_SUCCESS;
    }
    leave();
    return result;
}

int GARSAVEL_BT_GetAllDevices(BT_DEVICE *records, unsigned int *count)
{
    unsigned int written = 0;
    enter();
    for (; written < *count && written < (unsigned int)numDevices; written++)
        read_device(&devices[written], &records[written]);
    leave();
    *count = written;
    return LRDBTERR_SUCCESS;
}

int GARSAVEL_BT_AddDevice(const BT_DEVICE *record)
{
    BT_DEVICE stored = *record;
    take_field(stored.name, record->name);
    enter();
    int result = check_device(&stored, NULL);
    if (result == LRDBTERR_SUCCESS && numDevices == NUM_DEVICES)
        result = LRDBTERR_BT_CONF_DEVICES_MAX_NUM_STORED;
    if (result == LRDBTERR_SUCCESS) {
        memset(&devices[numDevices], 0, sizeof(STORED_DEVICE));
        devices[numDevices++].record = stored;
    }
    leave();
    return result;
}

int GARSAVEL_BT_ModifyDevice(const char *name, const BT_DEVICE *record)
{
    int result = LRDBTERR_BT_CONF_DEVICE_NAME_INVALID;
    BT_DEVICE stored = *record;
    take_field(stored.name, record->name);
    enter();
    STORED_DEVICE *device = find_device(name);
    if (device)
        result = check_device(&stored, device);
    if (result == LRDBTERR_SUCCESS)
        device->record = stored;
    leave();
    return result;
}

int GARSAVEL_BT_DeleteDevice(const char *name)
{
    int result = LRDBTERR_BT_CONF_DEVICE_NAME_INVALID;
    enter();
    STORED_DEVICE *device = find_device(name);
    if (device) {
        int index = (int)(device - devices);
        memmove(&devices[index], &devices[index + 1], (numDevices - index - 1) * sizeof(STORED_DEVICE));
        numDevices--;
        result = LRDBTERR_SUCCESS;
    }
    leave();
    return result;
}

int GARSAVEL_BT_GetStoredRemoteDeviceName(BT_ADDRESS address, char *name)
{
    int result = LRDBTERR_BT_CONF_DEVICE_ADDRESS_DOESNT_EXIST;
    enter();
    for (int i = 0; i < numDevices; i++)
        if (same_address(&devices[i].record.address, &address)) {
            memcpy(name, devices[i].record.name, NAME_LEN);
            result = LRDBTERR_SUCCESS;
            break;
        }
    leave();
    return result;
}

int GARSAVEL_BT_AddRemoteService(const char *deviceName, const BT_SERVICE *record)
{
    int result = LRDBTERR_BT_CONF_DEVICE_NAME_INVALID;
    BT_SERVICE service;
    store_service(&service, record);
    enter();
    STORED_DEVICE *device = find_device(deviceName);
    if (device)
        result = check_service(device->services, device->numServices, &service, NULL, 1);
    if (result == LRDBTERR_SUCCESS)
        device->services[device->numServices++] = service;
    leave();
    return result;
}

int GARSAVEL_BT_GetAllRemoteServices(const char *deviceName, BT_SERVICE *records, unsigned int *count)
{
    int result = LRDBTERR_BT_CONF_DEVICE_NAME_INVALID;
    unsigned int written = 0;
    enter();
    STORED_DEVICE *device = find_device(deviceName);
    if (device) {
        for (; written < *count && written < (unsigned int)device->numServices; written++)
            records[written] = device->services[written];
        result = LRDBTERR_SUCCESS;
    }
    leave();
    *count = written;
    return result;
}

/* Finds a stored device's remote service by name, or by type where name is NULL. */
static int find_remote_service(const char *deviceName, const char *name, int serviceType, STORED_DEVICE **device, BT_SERVICE **service)
{
    *device = find_device(deviceName);
    if (!*device)
        return LRDBTERR_BT_CONF_DEVICE_NAME_INVALID;
    if (name) {
        *service = find_service((*device)->services, (*device)->numServices, name);
        return *service ? LRDBTERR_SUCCESS : LRDBTERR_BT_CONF_SERVICE_NAME_INVALID;
    }
    for (int i = 0; i < (*device)->numServices; i++)
        if ((*device)->services[i].serviceType == serviceType) {
            *service = &(*device)->services[i];
            return LRDBTERR_SUCCESS;
        }
    return LRDBTERR_BT_CONF_SERVICE_TYPE_INVALID;
}

/* Writes a stored device's remote service, found as find_remote_service finds it, into record. */
static int get_remote_service(const char *deviceName, const char *name, int serviceType, BT_SERVICE *record)
{
    STORED_DEVICE *device;
    BT_SERVICE *service;
    enter();
    int result = find_remote_service(deviceName, name, serviceType, &device, &service);
    if (result == LRDBTERR_SUCCESS)
        *record = *service;
    leave();
    return result;
}

int GARSAVEL_BT_GetRemoteServiceByName(const char *deviceName, const char *serviceName, BT_SERVICE *record)
{
    return get_remote_service(deviceName, serviceName, 0, record);
}

int GARSAVEL_BT_GetRemoteServiceByType(const char *deviceName, int serviceType, BT_SERVICE *record)
{
    return get_remote_service(deviceName, NULL, serviceType, record);
}

int GARSAVEL_BT_ModifyRemoteServiceByName(const char *deviceName, const char *serviceName, const BT_SERVICE *record)
{
    STORED_DEVICE *device;
    BT_SERVICE *service;
    BT_SERVICE changed;
    store_service(&changed, record);
    enter();
    int result = find_remote_service(deviceName, serviceName, 0, &device, &service);
    if (result == LRDBTERR_SUCCESS)
        result = check_service(device->services, device->numServices, &changed, service, 1);
    if (result == LRDBTERR_SUCCESS)
        *service = changed;
    leave();
    return result;
}

static void delete_service(BT_SERVICE *services, int *count, BT_SERVICE *service)
{
    int index = (int)(service - services);
    memmove(&services[index], &services[index + 1], (*count - index - 1) * sizeof(BT_SERVICE));
    (*count)--;
}

/* Deletes a stored device's remote service, found as find_remote_service finds it. */
static int delete_remote_service(const char *deviceName, const char *name, int serviceType)
{
    STORED_DEVICE *device;
    BT_SERVICE *service;
    enter();
    int result = find_remote_service(deviceName, name, serviceType, &device, &service);
    if (result == LRDBTERR_SUCCESS)
        delete_service(device->services, &device->numServices, service);
    leave();
    return result;
}

int GARSAVEL_BT_DeleteRemoteServiceByName(const char *deviceName, const char *serviceName)
{
    return delete_remote_service(deviceName, serviceName, 0);
}

int GARSAVEL_BT_DeleteRemoteServiceByType(const char *deviceName, int serviceType)
{
    return delete_remote_service(deviceName, NULL, serviceType);
}

/* ---- Local serial-port servers ---- */

static int add_or_modify_local(const BT_SERVICE *record, const char *name)
{
    BT_SERVICE service;
    BT_SERVICE *stored = NULL;
    int result = LRDBTERR_SUCCESS;
    store_service(&service, record);
    enter();
    if (name) {
        stored = find_service(localServices, numLocalServices, name);
        if (!stored)
            result = LRDBTERR_BT_CONF_SERVICE_NAME_INVALID;
    }
    if (result == LRDBTERR_SUCCESS && service.serviceType != SERVICE_SerialPort)
        result = LRDBTERR_BT_CONF_SERVICE_TYPE_INVALID;
    if (result == LRDBTERR_SUCCESS)
        result = check_service(localServices, numLocalServices, &service, stored, 0);
    if (result == LRDBTERR_SUCCESS && stored) {
        *stored = service;
    } else if (result == LRDBTERR_SUCCESS) {
        localStarted[numLocalServices] = 0;
        localServices[numLocalServices++] = service;
    }
    leave();
    return result;
}

int GARSAVEL_BT_AddSerialPortServer(const BT_SERVICE *record)
{
    return add_or_modify_local(record, NULL);
}

int GARSAVEL_BT_ModifyLocalServiceByName(const char *serviceName, const BT_SERVICE *record)
{
    return add_or_modify_local(record, serviceName);
}

int GARSAVEL_BT_RemoveSerialPortServer(const char *serviceName)
{
    int result = LRDBTERR_BT_CONF_SERVICE_NAME_INVALID;
    enter();
    BT_SERVICE *service = find_service(localServices, numLocalServices, serviceName);
    if (service) {
        int index = (int)(service - localServices);
        memmove(&localStarted[index], &localStarted[index + 1], (numLocalServices - index - 1) * sizeof(int));
        delete_service(localServices, &numLocalServices, service);
        result = LRDBTERR_SUCCESS;
    }
    leave();
    return result;
}

int GARSAVEL_BT_GetAllLocalServices(BT_SERVICE *records, unsigned int *count)
{
    unsigned int written = 0;
    enter();
    for (; written < *count && written < (unsigned int)numLocalServices; written++)
        records[written] = localServices[written];
    leave();
    *count = written;
    return LRDBTERR_SUCCESS;
}

int GARSAVEL_BT_GetLocalServiceByName(const char *serviceName, BT_SERVICE *record)
{
    int result = LRDBTERR_BT_CONF_SERVICE_NAME_INVALID;
    enter();
    BT_SERVICE *service = find_service(localServices, numLocalServices, serviceName);
    if (service) {
        *record = *service;
        result = LRDBTERR_SUCCESS;
    }
    leave();
    return result;
}

/* Starts (start 1) or stops (start 0) a local server. */
static int start_or_stop_local(const char *serviceName, int start)
{
    int result = LRDBTERR_BT_CONF_SERVICE_NAME_INVALID;
    enter();
    BT_SERVICE *service = find_service(localServices, numLocalServices, serviceName);
    if (service) {
        int *started = &localStarted[service - localServices];
        if (start && *started)
            result = LRDBTERR_API_LOCAL_SERVICE_ALREADY_INITIALIZED;
        else if (start && !service->isEnabled)
            result = LRDBTERR_API_LOCAL_SERVICE_START_FAILED;
        else if (!start && !*started)
            result = LRDBTERR_API_LOCAL_SERVICE_NOT_INITIALIZED;
        else {
            *started = start;
            result = LRDBTERR_SUCCESS;
        }
    }
    leave();
    return result;
}

int GARSAVEL_BT_StartServerByName(const char *serviceName)
{
    return start_or_stop_local(serviceName, 1);
}

int GARSAVEL_BT_StopServerByName(const char *serviceName)
{
    return start_or_stop_local(serviceName, 0);
}

int GARSAVEL_BT_GetLocalServiceState(const char *serviceName, int *state)
{
    int result = LRDBTERR_BT_CONF_SERVICE_NAME_INVALID;
    enter();
    BT_SERVICE *service = find_service(localServices, numLocalServices, serviceName);
    if (service) {
        *state = localStarted[service - localServices] ? STATE_NOT_CONNECTED : STATE_DOWN;
        result = LRDBTERR_SUCCESS;
    }
    leave();
    return result;
}

/* ---- Radio ---- */

static int inquiry_prepare(DELIVERY *delivery)
{
    BT_INQUIRY_RESULTS *results = delivery->record;
    enter();
    if (!inquiryRunning || inquiryId != delivery->id) {
        leave();
        return 0;
    }
    inquiryRunning = 0;
    load_peers();
    for (int i = 0; i < numPeers && i < NUM_DEVICES; i++) {
        BT_INQUIRY_RESULT *result = &results->results[i];
        const PEER *peer = &peers[i];
        size_t nameLength = strlen(peer->name);
        memcpy(result->name, peer->name, nameLength);
        result->address = peer->address;
        result->deviceClass.class0 = peer->deviceClass[0];
        result->deviceClass.class1 = peer->deviceClass[1];
        result->deviceClass.class2 = peer->deviceClass[2];
        result->numSDPResults = (unsigned int)peer->numServices;
        for (int s = 0; s < peer->numServices; s++) {
            result->services[s].serviceType = peer->services[s];
            result->services[s].serviceUUID = (unsigned short)peer->services[s];
        }
        if (delivery->mode != INQUIRY_STANDARD)
            result->RSSI = peer->rssi;
        if (delivery->mode == INQUIRY_EXTENDED) {
            if (nameLength > sizeof(result->extendedInquiryResponse) - 2)
                nameLength = sizeof(result->extendedInquiryResponse) - 2;
            result->extendedInquiryResponse[0] = (unsigned char)(nameLength + 1);
            result->extendedInquiryResponse[1] = 0x09;
            memcpy(&result->extendedInquiryResponse[2], peer->name, nameLength);
        }
        results->numDevices++;
    }
    results->inquiryComplete = 1;
    leave();
    return 1;
}

int GARSAVEL_BT_InquiryStart(int mode, unsigned int timeout, BT_CALLBACK callback, unsigned int parameter)
{
    int result = LRDBTERR_SUCCESS;
    enter();
    if (!bluetoothEnabled)
        result = LRDBTERR_BT_SBT_SERVICE_DISABLED;
    else if (mode < INQUIRY_STANDARD || mode > INQUIRY_EXTENDED || timeout < 2 || timeout > 60)
        result = LRDBTERR_API_BTGAP_INVALID_PARAMETER;
    else if (inquiryRunning)
        result = LRDBTERR_API_INQUIRY_START_FAILED;
    else {
        inquiryRunning = 1;
        inquiryId++;
        DELIVERY *delivery = start_delivery(callback, parameter, sizeof(BT_INQUIRY_RESULTS), 100, inquiry_prepare, NULL);
        delivery->id = inquiryId;
        delivery->mode = mode;
    }
    leave();
    return result;
}

int GARSAVEL_BT_InquiryCancel(void)
{
    int result = LRDBTERR_API_INQUIRY_CANCEL_FAILED;
    enter();
    if (!bluetoothEnabled)
        result = LRDBTERR_BT_SBT_SERVICE_DISABLED;
    else if (inquiryRunning) {
        inquiryRunning = 0;
        result = LRDBTERR_SUCCESS;
    }
    leave();
    return result;
}

int GARSAVEL_BT_GetRemoteDeviceName(BT_ADDRESS address, char *name)
{
    int result = LRDBTERR_API_GET_REMOTE_DEVICE_NAME_FAILED;
    enter();
    PEER *peer = find_peer(&address);
    if (!bluetoothEnabled)
        result = LRDBTERR_BT_SBT_SERVICE_DISABLED;
    else if (peer) {
        memcpy(name, peer->name, NAME_LEN);
        result = LRDBTERR_SUCCESS;
    }
    leave();
    return result;
}

int GARSAVEL_BT_SDP_ServiceSearch(BT_ADDRESS address, int *services, unsigned int numServices, unsigned int *found)
{
    int result = LRDBTERR_SUCCESS;
    unsigned int written = 0;
    enter();
    PEER *peer = find_peer(&address);
    if (!bluetoothEnabled)
        result = LRDBTERR_BT_SBT_SERVICE_DISABLED;
    else if (!peer)
        result = LRDBTERR_API_SDP_DEVICE_CONNECTION_FAILED;
    else if (peer->numServices == 0)
        result = LRDBTERR_API_SDP_SEARCH_NO_RECORDS_FOUND;
    else
        for (; written < numServices && written < NUM_SERVICES && written < (unsigned int)peer->numServices; written++)
            services[written] = peer->services[written];
    leave();
    *found = written;
    return result;
}

static int bonding_prepare(DELIVERY *delivery)
{
    BT_BONDING_RESULT *result = delivery->record;
    enter();
    if (!bondingPending || bondingId != delivery->id) {
        leave();
        return 0;
    }
    bondingPending = 0;
    PEER *peer = find_peer(&bondingAddress);
    result->device.address = bondingAddress;
    if (peer) {
        memcpy(result->device.name, peer->name, NAME_LEN);
        result->device.deviceClass.class0 = peer->deviceClass[0];
        result->device.deviceClass.class1 = peer->deviceClass[1];
        result->device.deviceClass.class2 = peer->deviceClass[2];
        result->device.numServices = (unsigned int)peer->numServices;
    }
    for (int i = 0; i < numDevices; i++)
        if (same_address(&devices[i].record.address, &bondingAddress))
            result->device.autoConnect = devices[i].record.autoConnect;
    result->bondingResult = 0;
    if (!is_bonded(&bondingAddress) && numBonded < MAX_PEERS)
        bonded[numBonded++] = bondingAddress;
    leave();
    return 1;
}

/* Called with the state locked. */
static int start_bonding(const BT_ADDRESS *address, BT_CALLBACK callback, unsigned int parameter)
{
    if (!bluetoothEnabled)
        return LRDBTERR_BT_SBT_SERVICE_DISABLED;
    if (!find_peer(address) || bondingPending)
        return LRDBTERR_API_BONDING_START_FAILED;
    if (is_bonded(address))
        return LRDBTERR_API_DEVICE_ALREADY_BONDED;
    bondingPending = 1;
    bondingId++;
    bondingAddress = *address;
    start_delivery(callback, parameter, sizeof(BT_BONDING_RESULT), 100, bonding_prepare, NULL)->id = bondingId;
    return LRDBTERR_SUCCESS;
}

/* Called with the state locked. */
static int cancel_bonding(const BT_ADDRESS *address)
{
    if (!bluetoothEnabled)
        return LRDBTERR_BT_SBT_SERVICE_DISABLED;
    if (!bondingPending || !same_address(&bondingAddress, address))
        return LRDBTERR_API_BONDING_CANCEL_FAILED;
    bondingPending = 0;
    return LRDBTERR_SUCCESS;
}

int GARSAVEL_BT_BondingStartBDADDR(BT_ADDRESS address, BT_CALLBACK callback, unsigned int parameter)
{
    enter();
    int result = start_bonding(&address, callback, parameter);
    leave();
    return result;
}

int GARSAVEL_BT_BondingStartDeviceName(const char *name, BT_CALLBACK callback, unsigned int parameter)
{
    int result = LRDBTERR_BT_CONF_DEVICE_NAME_INVALID;
    enter();
    STORED_DEVICE *device = find_device(name);
    if (device)
        result = start_bonding(&device->record.address, callback, parameter);
    leave();
    return result;
}

int GARSAVEL_BT_BondingCancelBDADDR(BT_ADDRESS address)
{
    enter();
    int result = cancel_bonding(&address);
    leave();
    return result;
}

int GARSAVEL_BT_BondingCancelDeviceName(const char *name)
{
    int result = LRDBTERR_BT_CONF_DEVICE_NAME_INVALID;
    enter();
    STORED_DEVICE *device = find_device(name);
    if (device)
        result = cancel_bonding(&device->record.address);
    leave();
    return result;
}

static void remote_status(const STORED_DEVICE *device, BT_REMOTE_DEVICE_STATUS *status)
{
    PEER *peer = find_peer(&device->record.address);
    memset(status, 0, sizeof(*status));
    status->rssi = peer ? peer->rssi : 0;
    memcpy(status->name, device->record.name, NAME_LEN);
    status->address = device->record.address;
    status->isPared = (unsigned int)is_bonded(&device->record.address);
    status->isConnected = device->numConnected > 0;
    status->numConnections = (unsigned int)device->numConnected;
    for (int i = 0; i < device->numConnected; i++) {
        memcpy(status->connectedService[i], device->connected[i], NAME_LEN);
        status->isInitiatedConnection[i] = 1;
    }
}

/* Called with the state locked: tells the registered callback of a connection's change. */
static void report_connection(const STORED_DEVICE *device, const char *serviceName, int change)
{
    BT_CONNECTION_STATUS status;
    if (!statusCallback)
        return;
    memset(&status, 0, sizeof(status));
    memcpy(status.serviceName, serviceName, NAME_LEN);
    status.statusChange = change;
    remote_status(device, &status.status);
    start_delivery(statusCallback, statusParameter, sizeof(status), 10, NULL, &status);
}

static int find_connection(const STORED_DEVICE *device, const char *serviceName)
{
    for (int i = 0; i < device->numConnected; i++)
        if (same_name(device->connected[i], serviceName))
            return i;
    return -1;
}

int GARSAVEL_BT_ServiceConnect(const char *deviceName, const char *serviceName)
{
    STORED_DEVICE *device;
    BT_SERVICE *service;
    enter();
    int result = find_remote_service(deviceName, serviceName, 0, &device, &service);
    if (!bluetoothEnabled)
        result = LRDBTERR_BT_SBT_SERVICE_DISABLED;
    else if (result == LRDBTERR_BT_CONF_SERVICE_NAME_INVALID)
        result = LRDBTERR_API_SERVICE_CONNECT_FAILED;
    else if (result == LRDBTERR_SUCCESS) {
        PEER *peer = find_peer(&device->record.address);
        if (find_connection(device, serviceName) >= 0)
            result = LRDBTERR_API_SERVICE_ALREADY_CONNECTED;
        else if (!peer || !peer_has_service(peer, service->serviceType) || !service->isEnabled
                 || device->numConnected == NUM_CONNECTIONS)
            result = LRDBTERR_API_SERVICE_CONNECT_FAILED;
        else {
            take_name(device->connected[device->numConnected++], service->serviceName);
            report_connection(device, service->serviceName, CONNECTED_REMOTE_SERVICE);
        }
    }
    leave();
    return result;
}

int GARSAVEL_BT_ServiceDisconnect(const char *deviceName, const char *serviceName)
{
    int result = LRDBTERR_BT_CONF_DEVICE_NAME_INVALID;
    char name[NAME_LEN + 1];
    enter();
    STORED_DEVICE *device = find_device(deviceName);
    if (!bluetoothEnabled)
        result = LRDBTERR_BT_SBT_SERVICE_DISABLED;
    else if (device) {
        int index = find_connection(device, serviceName);
        result = LRDBTERR_API_SERVICE_NOT_CONNECTED;
        if (index >= 0) {
            strcpy(name, device->connected[index]);
            memmove(device->connected[index], device->connected[index + 1], (device->numConnected - index - 1) * sizeof(device->connected[0]));
            device->numConnected--;
            report_connection(device, name, DISCONNECTED_REMOTE_SERVICE);
            result = LRDBTERR_SUCCESS;
        }
    }
    leave();
    return result;
}

int GARSAVEL_BT_RegisterConnectionStatus(BT_CALLBACK callback, unsigned int parameter)
{
    enter();
    statusCallback = callback;
    statusParameter = parameter;
    leave();
    return LRDBTERR_SUCCESS;
}

int GARSAVEL_BT_DeregisterConnectionStatus(void)
{
    int result = LRDBTERR_SDK_BT_CALLBACK_NULL;
    enter();
    if (statusCallback) {
        statusCallback = NULL;
        result = LRDBTERR_SUCCESS;
    }
    leave();
    return result;
}

int GARSAVEL_BT_GetRemoteDeviceStatus(const char *deviceName, BT_REMOTE_DEVICE_STATUS *status)
{
    int result = LRDBTERR_BT_CONF_DEVICE_NAME_INVALID;
    enter();
    STORED_DEVICE *device = find_device(deviceName);
    if (device) {
        remote_status(device, status);
        result = LRDBTERR_SUCCESS;
    }
    leave();
    return result;
}

int GARSAVEL_BT_GetRSSI(const char *deviceName, int *rssi)
{
    int result = LRDBTERR_BT_CONF_DEVICE_NAME_INVALID;
    enter();
    STORED_DEVICE *device = find_device(deviceName);
    if (!bluetoothEnabled)
        result = LRDBTERR_BT_SBT_SERVICE_DISABLED;
    else if (device) {
        PEER *peer = find_peer(&device->record.address);
        result = LRDBTERR_API_BT_RSSI_FAILED;
        if (peer) {
            *rssi = peer->rssi;
            result = LRDBTERR_SUCCESS;
        }
    }
    leave();
    return result;
}

/* ---- OBEX ---- */

typedef struct { FILE *source; FILE *target; } TRANSFER;

/* Called with the state locked: the stored device and its peer, for a service the peer must offer. */
static int obex_peer(const char *deviceName, int serviceType, STORED_DEVICE **device, PEER **peer)
{
    if (!bluetoothEnabled)
        return LRDBTERR_BT_SBT_SERVICE_DISABLED;
    *device = find_device(deviceName);
    if (!*device)
        return LRDBTERR_BT_CONF_DEVICE_NAME_INVALID;
    *peer = find_peer(&(*device)->record.address);
    if (!*peer)
        return LRDBTERR_API_SERVICE_CONNECT_FAILED;
    if (!peer_has_service(*peer, serviceType))
        return LRDBTERR_SDK_SERVICE_NOT_SUPPORTED;
    return LRDBTERR_SUCCESS;
}

/* A sub-folder of the current remote folder: its path from the root into relative. */
static int sub_folder(const char *root, const char *current, const char *name, char *relative)
{
    char path[PATH_LEN];
    struct stat info;
    if (name[0] == 0 || name[0] == '/' || strstr(name, ".."))
        return 0;
    join(relative, current, name);
    join(path, root, relative);
    return stat(path, &info) == 0 && S_ISDIR(info.st_mode);
}

static int not_dots(const struct dirent *entry)
{
    return strcmp(entry->d_name, ".") != 0 && strcmp(entry->d_name, "..") != 0;
}

static int by_name(const struct dirent **a, const struct dirent **b)
{
    return strcmp((*a)->d_name, (*b)->d_name);
}

static void list_folder(const char *root, const char *relative, BT_FTP_DIRECTORY_RESULT *listing)
{
    char folder[PATH_LEN], path[PATH_LEN];
    struct dirent **entries;
    struct stat info;
    join(folder, root, relative);
    int count = scandir(folder, &entries, not_dots, by_name);

    memset(listing, 0, sizeof(*listing));
    listing->requestCompleted = 1;
    listing->changeDirectorySuccess = 1;
    listing->parentDirectory = relative[0] != 0;
    listing->directoryName[0] = '/';
    memcpy(listing->directoryName + 1, relative, strnlen(relative, NAME_LEN - 2));
    for (int i = 0; i < count; i++) {
        if (i < MAX_FILES && snprintf(path, PATH_LEN, "%s/%s", folder, entries[i]->d_name) > 0 && stat(path, &info) == 0) {
            BT_FTP_DIRECTORY_ENTRY *entry = &listing->entries[listing->numberDirectoryEntries++];
            entry->DirectoryEntry = S_ISDIR(info.st_mode) ? 1 : 0;
            entry->NameLength = (unsigned int)strlen(entries[i]->d_name);
            entry->FileSize = S_ISDIR(info.st_mode) ? 0 : (unsigned int)info.st_size;
            memcpy(entry->Name, entries[i]->d_name, strnlen(entries[i]->d_name, NAME_LEN - 1));
        }
        free(entries[i]);
    }
    if (count >= 0)
        free(entries);
}

/* Copies in 4 KiB blocks, pausing pauseMs after each to stand for the link. */
static void copy_file(FILE *source, FILE *target, unsigned int pauseMs)
{
    char block[4096];
    size_t length;
    while ((length = fread(block, 1, sizeof(block), source)) > 0) {
        fwrite(block, 1, length, target);
        usleep(pauseMs * 1000);
    }
    fclose(source);
    fclose(target);
}

static void *run_transfer(void *argument)
{
    TRANSFER *transfer = argument;
    copy_file(transfer->source, transfer->target, 10);
    free(transfer);
    enter();
    transferRunning = 0;
    leave();
    return NULL;
}

int GARSAVEL_BT_OBEX_Push(const char *deviceName, const char *filePath, const char *fileName)
{
    STORED_DEVICE *device;
    PEER *peer;
    char folder[PATH_LEN], localFolder[NAME_LEN + 1], name[NAME_LEN + 1], source[PATH_LEN], target[PATH_LEN];
    enter();
    int result = obex_peer(deviceName, SERVICE_OBEXObjectPush, &device, &peer);
    if (result == LRDBTERR_SUCCESS)
        strcpy(folder, peer->folder);
    leave();
    if (result != LRDBTERR_SUCCESS)
        return result;
    take_name(name, fileName);
    if (name[0] == 0)
        return LRDBTERR_SDK_FILE_NAME_NULL;
    take_name(localFolder, filePath);
    join(source, localFolder, name);
    join(target, folder, name);
    FILE *in = fopen(source, "rb");
    FILE *out = in ? fopen(target, "wb") : NULL;
    if (!out) {
        if (in)
            fclose(in);
        return LRDBTERR_API_SEND_FILE_FAILED;
    }
    copy_file(in, out, 0);
    return LRDBTERR_SUCCESS;
}

/* FTP push (pull 0) from a local file into the current remote folder, or pull (pull 1) back. */
static int ftp_transfer(const char *deviceName, const char *filePath, const char *fileName, int pull)
{
    STORED_DEVICE *device;
    PEER *peer;
    char remote[PATH_LEN], localFolder[NAME_LEN + 1], name[NAME_LEN + 1], local[PATH_LEN], remoteFile[PATH_LEN];
    int failed = pull ? LRDBTERR_API_GET_FILE_FAILED : LRDBTERR_API_SEND_FILE_FAILED;
    enter();
    int result = obex_peer(deviceName, SERVICE_OBEXFileTransfer, &device, &peer);
    if (result == LRDBTERR_SUCCESS && transferRunning)
        result = LRDBTERR_API_TRANSFER_IN_PROGRESS;
    if (result == LRDBTERR_SUCCESS) {
        transferRunning = 1;
        join(remote, peer->folder, device->ftpFolder);
    }
    leave();
    if (result != LRDBTERR_SUCCESS)
        return result;

    take_name(name, fileName);
    take_name(localFolder, filePath);
    join(local, localFolder, name);
    join(remoteFile, remote, name);
    FILE *source = NULL, *target = NULL;
    if (name[0] == 0)
        result = LRDBTERR_SDK_FILE_NAME_NULL;
    else if (!(source = fopen(pull ? remoteFile : local, "rb")) || !(target = fopen(pull ? local : remoteFile, "wb")))
        result = failed;
    if (result != LRDBTERR_SUCCESS) {
        if (source)
            fclose(source);
        enter();
        transferRunning = 0;
        leave();
        return result;
    }
    TRANSFER *transfer = malloc(sizeof(TRANSFER));
    transfer->source = source;
    transfer->target = target;
    start_thread(run_transfer, transfer);
    return LRDBTERR_SUCCESS;
}

int GARSAVEL_BT_OBEX_FTP_Push(const char *deviceName, const char *filePath, const char *fileName)
{
    return ftp_transfer(deviceName, filePath, fileName, 0);
}

int GARSAVEL_BT_OBEX_FTP_Pull(const char *deviceName, const char *filePath, const char *fileName, unsigned int remoteFileSize)
{
    (void)remoteFileSize;
    return ftp_transfer(deviceName, filePath, fileName, 1);
}

int GARSAVEL_BT_OBEX_FTP_TransferInProgress(void)
{
    enter();
    int result = transferRunning ? LRDBTERR_API_TRANSFER_IN_PROGRESS : LRDBTERR_SUCCESS;
    leave();
    return result;
}

int GARSAVEL_BT_OBEX_FTP_GetDirectory(const char *deviceName, const char *remotePath, BT_CALLBACK callback, unsigned int parameter)
{
    STORED_DEVICE *device;
    PEER *peer;
    char name[NAME_LEN + 1], relative[PATH_LEN];
    BT_FTP_DIRECTORY_RESULT listing;
    enter();
    int result = obex_peer(deviceName, SERVICE_OBEXFileTransfer, &device, &peer);
    if (result == LRDBTERR_SUCCESS) {
        take_name(name, remotePath);
        if (name[0] == 0)
            strcpy(relative, device->ftpFolder);
        else if (!sub_folder(peer->folder, device->ftpFolder, name, relative))
            result = LRDBTERR_API_SET_DIRECTORY_FAILED;
    }
    if (result == LRDBTERR_SUCCESS) {
        list_folder(peer->folder, relative, &listing);
        start_delivery(callback, parameter, sizeof(listing), 10, NULL, &listing);
    }
    leave();
    return result;
}

int GARSAVEL_BT_OBEX_FTP_SetDirectory(const char *deviceName, const char *remotePath)
{
    STORED_DEVICE *device;
    PEER *peer;
    char name[NAME_LEN + 1], relative[PATH_LEN];
    enter();
    int result = obex_peer(deviceName, SERVICE_OBEXFileTransfer, &device, &peer);
    if (result == LRDBTERR_SUCCESS) {
        take_name(name, remotePath);
        char *slash = strrchr(device->ftpFolder, '/');
        if (strcmp(name, "..") == 0 && device->ftpFolder[0] == 0)
            result = LRDBTERR_API_SET_DIRECTORY_FAILED;
        else if (strcmp(name, "..") == 0)
            *(slash ? slash : device->ftpFolder) = 0;
        else if (sub_folder(peer->folder, device->ftpFolder, name, relative))
            strcpy(device->ftpFolder, relative);
        else
            result = LRDBTERR_API_SET_DIRECTORY_FAILED;
    }
    leave();
    return result;
}

int GARSAVEL_BT_OBEX_FTP_SetRootDirectory(const char *deviceName)
{
    STORED_DEVICE *device;
    PEER *peer;
    enter();
    int result = obex_peer(deviceName, SERVICE_OBEXFileTransfer, &device, &peer);
    if (result == LRDBTERR_SUCCESS)
        device->ftpFolder[0] = 0;
    leave();
    return result;
}
