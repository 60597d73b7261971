/* Stand-in for Canon's EDSDK.dll on Linux, where there is no camera and no EDSDK: a simulated camera behind
   the 26 Eds* functions that Native (src/Native.cs) imports, with the struct layouts
   declared there. Written for the bridge's tests and start command; not Canon's code. See the README. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define OK 0
#define NOT_SUPPORTED 0x07
#define PICTURE_UNREADABLE 0x23
#define INVALID_PARAMETER 0x60
#define SESSION_NOT_OPEN 0x2003
#define OBJECT_NOT_READY 0xA102

#define PROPERTY_SAVE_TO 0x0B
#define PROPERTY_COLOR_TEMPERATURE 0x107
#define PROPERTY_EVF_OUTPUT_DEVICE 0x500
#define PROPERTY_EVF_MODE 0x501
#define SAVE_TO_HOST 2
#define EVF_OUTPUT_TO_PC 2
#define COMMAND_EXTEND_SHUT_DOWN_TIMER 1
#define COMMAND_PRESS_SHUTTER_BUTTON 4
#define SHUTTER_COMPLETELY 3
#define OBJECT_EVENT_DIR_ITEM_REQUEST_TRANSFER 0x208

typedef uint32_t (*object_event_handler)(uint32_t event, void *item, void *context);

enum kind { CAMERA_LIST, CAMERA, STREAM, EVF_IMAGE, DIRECTORY_ITEM };

typedef struct { int kind; } object;
typedef struct { int kind; unsigned char *data; uint64_t length, capacity; } stream;
typedef struct { int kind; stream *target; } evf_image;
typedef struct { int kind; char name[256]; unsigned char *data; uint64_t size; } directory_item;
typedef struct { uint32_t id, value, count, values[16]; } property;

#define PROPERTY_COUNT 8
typedef struct
{
    int kind;
    char model[256], port[256];
    int open;
    property properties[PROPERTY_COUNT];
    object_event_handler handler;
    void *context;
    directory_item *taken;
} camera;

/* Layouts of Native's DeviceInfo, DirectoryItemInfo and PropertyDesc. */
typedef struct { char port[256]; char description[256]; uint32_t subtype, reserved; } device_info;
typedef struct { uint64_t size; int32_t is_folder; uint32_t group, option; char name[256]; uint32_t format, date; } directory_item_info;
typedef struct { int32_t form, access, count; int32_t values[128]; } property_desc;
typedef struct { int32_t free_clusters, bytes_per_sector, reset; } capacity;

/* Each camera's properties at start: current value, then the values it allows (none listed: a range). */
static const property defaults[PROPERTY_COUNT] = {
    { 0x406, 0x60, 7, { 0x58, 0x5B, 0x5D, 0x60, 0x63, 0x65, 0x68 } }, /* Tv */
    { 0x405, 0x28, 7, { 0x20, 0x23, 0x25, 0x28, 0x2B, 0x2D, 0x30 } }, /* Av */
    { 0x402, 0x48, 5, { 0x48, 0x50, 0x58, 0x60, 0x68 } },             /* ISO 100 to 1600 */
    { 0x106, 0, 8, { 0, 1, 2, 3, 4, 5, 8, 9 } },                      /* white balance, 9: colour temperature */
    { PROPERTY_COLOR_TEMPERATURE, 5200, 0, { 0 } },                   /* 2500 K to 10000 K */
    { PROPERTY_SAVE_TO, 1, 3, { 1, 2, 3 } },                          /* camera 1, host 2, both 3 */
    { PROPERTY_EVF_MODE, 0, 2, { 0, 1 } },
    { PROPERTY_EVF_OUTPUT_DEVICE, 1, 4, { 0, 1, 2, 3 } },             /* camera screen 1, PC 2 */
};

static camera *cameras;
static int camera_count = -1;
static int pictures_taken;

/* The cameras named in EDSDK_STUB_CAMERAS, separated by ';': one when it is unset, none when it is empty. */
static void make_cameras(void)
{
    if (camera_count >= 0)
    {
        return;
    }
    const char *names = getenv("EDSDK_STUB_CAMERAS");
    char *list = strdup(names ? names : "Canon EOS Stub");
    camera_count = 0;
    cameras = calloc(strlen(list) + 1, sizeof(camera));
    for (char *rest = list, *name; (name = strsep(&rest, ";")) != NULL;)
    {
        if (*name == '\0')
        {
            continue;
        }
        camera *item = &cameras[camera_count];
        item->kind = CAMERA;
        snprintf(item->model, sizeof item->model, "%s", name);
        snprintf(item->port, sizeof item->port, "usb:%03d", ++camera_count);
        memcpy(item->properties, defaults, sizeof defaults);
    }
    free(list);
}

static property *find_property(camera *item, uint32_t id)
{
    for (int index = 0; index < PROPERTY_COUNT; index++)
    {
        if (item->properties[index].id == id)
        {
            return &item->properties[index];
        }
    }
    return NULL;
}

/* The camera's property, for the property calls: only in an open session, and NotSupported when it has none. */
static uint32_t open_property(camera *item, uint32_t id, property **found)
{
    *found = find_property(item, id);
    if (!item->open)
    {
        return SESSION_NOT_OPEN;
    }
    return *found == NULL ? NOT_SUPPORTED : OK;
}

static int allows(const property *found, uint32_t value)
{
    if (found->id == PROPERTY_COLOR_TEMPERATURE)
    {
        return value >= 2500 && value <= 10000;
    }
    for (uint32_t index = 0; index < found->count; index++)
    {
        if (found->values[index] == value)
        {
            return 1;
        }
    }
    return 0;
}

/* The picture, for live view and capture alike: the JPEG file named by EDSDK_STUB_IMAGE, read now. */
static unsigned char *read_picture(uint64_t *size)
{
    const char *path = getenv("EDSDK_STUB_IMAGE");
    FILE *file = path ? fopen(path, "rb") : NULL;
    if (file == NULL)
    {
        return NULL;
    }
    unsigned char *data = NULL;
    size_t length = 0;
    unsigned char buffer[65536];
    for (size_t count; (count = fread(buffer, 1, sizeof buffer, file)) > 0; length += count)
    {
        data = realloc(data, length + count);
        memcpy(data + length, buffer, count);
    }
    fclose(file);
    *size = length;
    return data;
}

static void write_stream(stream *target, const unsigned char *data, uint64_t size)
{
    if (target->length + size > target->capacity)
    {
        target->capacity = target->length + size;
        target->data = realloc(target->data, target->capacity);
    }
    memcpy(target->data + target->length, data, size);
    target->length += size;
}

uint32_t EdsInitializeSDK(void)
{
    make_cameras();
    return OK;
}

uint32_t EdsTerminateSDK(void)
{
    return OK;
}

uint32_t EdsRelease(void *value)
{
    object *item = value;
    if (item == NULL)
    {
        return INVALID_PARAMETER;
    }
    switch (item->kind)
    {
    case STREAM:
        free(((stream *)item)->data);
        break;
    case DIRECTORY_ITEM:
        free(((directory_item *)item)->data);
        break;
    case CAMERA:
        return OK;
    }
    free(item);
    return OK;
}

uint32_t EdsGetCameraList(void **list)
{
    make_cameras();
    object *result = calloc(1, sizeof(object));
    result->kind = CAMERA_LIST;
    *list = result;
    return OK;
}

uint32_t EdsGetChildCount(void *list, int32_t *count)
{
    *count = camera_count;
    return OK;
}

uint32_t EdsGetChildAtIndex(void *list, int32_t index, void **child)
{
    if (index < 0 || index >= camera_count)
    {
        return INVALID_PARAMETER;
    }
    *child = &cameras[index];
    return OK;
}

uint32_t EdsGetDeviceInfo(camera *item, device_info *info)
{
    memset(info, 0, sizeof *info);
    snprintf(info->port, sizeof info->port, "%s", item->port);
    snprintf(info->description, sizeof info->description, "%s", item->model);
    return OK;
}

uint32_t EdsOpenSession(camera *item)
{
    item->open = 1;
    return OK;
}

uint32_t EdsCloseSession(camera *item)
{
    item->open = 0;
    return OK;
}

uint32_t EdsSetCapacity(camera *item, capacity value)
{
    return item->open ? OK : SESSION_NOT_OPEN;
}

uint32_t EdsGetPropertyData(camera *item, uint32_t id, int32_t parameter, int32_t size, uint32_t *data)
{
    property *found;
    uint32_t error = open_property(item, id, &found);
    if (error != OK)
    {
        return error;
    }
    *data = found->value;
    return OK;
}

uint32_t EdsSetPropertyData(camera *item, uint32_t id, int32_t parameter, int32_t size, const uint32_t *data)
{
    property *found;
    uint32_t error = open_property(item, id, &found);
    if (error != OK)
    {
        return error;
    }
    if (!allows(found, *data))
    {
        return INVALID_PARAMETER;
    }
    found->value = *data;
    return OK;
}

uint32_t EdsGetPropertyDesc(camera *item, uint32_t id, property_desc *desc)
{
    property *found;
    uint32_t error = open_property(item, id, &found);
    if (error != OK)
    {
        return error;
    }
    memset(desc, 0, sizeof *desc);
    desc->count = (int32_t)found->count;
    for (uint32_t index = 0; index < found->count; index++)
    {
        desc->values[index] = (int32_t)found->values[index];
    }
    return OK;
}

uint32_t EdsSetObjectEventHandler(camera *item, uint32_t event, object_event_handler handler, void *context)
{
    item->handler = handler;
    item->context = context;
    return OK;
}

uint32_t EdsSetCameraStateEventHandler(camera *item, uint32_t event, void *handler, void *context)
{
    return OK;
}

/* Hands each picture taken since the last call to its camera's object event handler, which then owns it. */
uint32_t EdsGetEvent(void)
{
    for (int index = 0; index < camera_count; index++)
    {
        directory_item *taken = cameras[index].taken;
        cameras[index].taken = NULL;
        if (taken != NULL && cameras[index].handler != NULL)
        {
            cameras[index].handler(OBJECT_EVENT_DIR_ITEM_REQUEST_TRANSFER, taken, cameras[index].context);
        }
        else if (taken != NULL)
        {
            EdsRelease(taken);
        }
    }
    return OK;
}

uint32_t EdsCreateMemoryStream(uint64_t size, void **result)
{
    stream *created = calloc(1, sizeof(stream));
    created->kind = STREAM;
    created->capacity = size;
    created->data = size > 0 ? malloc(size) : NULL;
    *result = created;
    return OK;
}

uint32_t EdsCreateEvfImageRef(stream *target, void **image)
{
    evf_image *created = calloc(1, sizeof(evf_image));
    created->kind = EVF_IMAGE;
    created->target = target;
    *image = created;
    return OK;
}

uint32_t EdsDownloadEvfImage(camera *item, evf_image *image)
{
    if (!item->open)
    {
        return SESSION_NOT_OPEN;
    }
    if (find_property(item, PROPERTY_EVF_MODE)->value != 1 || !(find_property(item, PROPERTY_EVF_OUTPUT_DEVICE)->value & EVF_OUTPUT_TO_PC))
    {
        return OBJECT_NOT_READY;
    }
    uint64_t size;
    unsigned char *picture = read_picture(&size);
    if (picture == NULL)
    {
        return PICTURE_UNREADABLE;
    }
    image->target->length = 0;
    write_stream(image->target, picture, size);
    free(picture);
    return OK;
}

uint32_t EdsGetPointer(stream *source, void **pointer)
{
    *pointer = source->data;
    return OK;
}

uint32_t EdsGetLength(stream *source, uint64_t *length)
{
    *length = source->length;
    return OK;
}

uint32_t EdsSendCommand(camera *item, uint32_t command, int32_t parameter)
{
    if (!item->open)
    {
        return SESSION_NOT_OPEN;
    }
    if (command == COMMAND_EXTEND_SHUT_DOWN_TIMER)
    {
        return OK;
    }
    if (command != COMMAND_PRESS_SHUTTER_BUTTON)
    {
        return NOT_SUPPORTED;
    }
    if (parameter == SHUTTER_COMPLETELY && (find_property(item, PROPERTY_SAVE_TO)->value & SAVE_TO_HOST))
    {
        directory_item *taken = calloc(1, sizeof(directory_item));
        taken->kind = DIRECTORY_ITEM;
        snprintf(taken->name, sizeof taken->name, "IMG_%04d.JPG", ++pictures_taken);
        taken->data = read_picture(&taken->size);
        if (item->taken != NULL)
        {
            EdsRelease(item->taken);
        }
        item->taken = taken;
    }
    return OK;
}

uint32_t EdsGetDirectoryItemInfo(directory_item *item, directory_item_info *info)
{
    memset(info, 0, sizeof *info);
    info->size = item->size;
    snprintf(info->name, sizeof info->name, "%s", item->name);
    return OK;
}

uint32_t EdsDownload(directory_item *item, uint64_t size, stream *target)
{
    if (item->data == NULL)
    {
        return PICTURE_UNREADABLE;
    }
    write_stream(target, item->data, size < item->size ? size : item->size);
    return OK;
}

uint32_t EdsDownloadComplete(directory_item *item)
{
    return OK;
}

uint32_t EdsDownloadCancel(directory_item *item)
{
    return OK;
}
