/*
 * Stand-in for the Steamworks libsteam_api.so (not Valve's library): a plain replacement that lets
 * the GarsaFen helper's own code run where neither the Steam client nor its library can be had.
 * Built with gcc by stubs/steam/layout.sh into <steam root>/linux64/libsteam_api.so. It exports
 * only what the helper looks up and imports, and keeps real state:
 *  - the Steam root is the folder above the one holding this library;
 *  - SteamAPI_InitSafe succeeds while the process in $HOME/.steam/steam.pid is alive (the stand-in
 *    steam writes it) and an app id is known ($SteamAppId, else steam_appid.txt in the cwd);
 *  - the Steam id is the loginusers.vdf entry marked "MostRecent" "1";
 *  - subscriptions live in a list for the life of the process;
 *  - an item is installed when <root>/steamapps/workshop/content/<appid>/<id> exists: its folder,
 *    the bytes of its files and the folder's modification time;
 *  - DownloadItem starts fetching the item's bytes, and each SteamAPI_RunCallbacks moves every
 *    running download on by a quarter of its size;
 *  - DLC ownership comes from dlc.txt beside this library, lines "<appid> owned|installed".
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <ftw.h>
#include <libgen.h>
#include <signal.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define MAX_ITEMS 256

static bool ready;
static uint32_t app_id;
static char root[4096], library_dir[4096];
static char ugc, user, apps; /* the interface objects; their addresses are the interface pointers */
static uint64_t subscribed[MAX_ITEMS];
static uint32_t subscribed_count;
static uint64_t download_ids[MAX_ITEMS], download_done[MAX_ITEMS], download_total[MAX_ITEMS];
static uint32_t download_count;
static uint32_t last_ticket;
static uint64_t walked_bytes;

static uint64_t read_number(const char *path)
{
    unsigned long long value = 0;
    FILE *file = fopen(path, "r");
    if (file)
    {
        if (fscanf(file, "%llu", &value) != 1) value = 0;
        fclose(file);
    }
    return value;
}

static void content_path(uint64_t id, char *path, size_t size)
{
    snprintf(path, size, "%s/steamapps/workshop/content/%u/%llu", root, app_id, (unsigned long long)id);
}

static int add_file(const char *path, const struct stat *info, int type, struct FTW *walk)
{
    (void)path; (void)walk;
    if (type == FTW_F) walked_bytes += (uint64_t)info->st_size;
    return 0;
}

/* Bytes of all files under the item's content folder; false when the item is not installed. */
static bool item_on_disk(uint64_t id, char *folder, size_t size, uint64_t *bytes, uint32_t *stamp)
{
    struct stat info;
    content_path(id, folder, size);
    if (stat(folder, &info) != 0 || !S_ISDIR(info.st_mode)) return false;
    walked_bytes = 0;
    nftw(folder, add_file, 16, FTW_PHYS);
    *bytes = walked_bytes;
    *stamp = (uint32_t)info.st_mtime;
    return true;
}

static int find(const uint64_t *list, uint32_t count, uint64_t id)
{
    for (uint32_t i = 0; i < count; i++)
        if (list[i] == id) return (int)i;
    return -1;
}

bool SteamAPI_InitSafe(void)
{
    Dl_info self;
    char path[4200];
    if (!dladdr((void *)SteamAPI_InitSafe, &self) || !realpath(self.dli_fname, path)) return false;
    snprintf(library_dir, sizeof library_dir, "%s", dirname(path));
    snprintf(root, sizeof root, "%s", dirname(path));

    snprintf(path, sizeof path, "%s/.steam/steam.pid", getenv("HOME") ? getenv("HOME") : "");
    uint64_t pid = read_number(path);
    if (pid == 0 || kill((pid_t)pid, 0) != 0)
    {
        fprintf(stderr, "[steam_api stub] no Steam client runs (%s)\n", path);
        return false;
    }

    app_id = getenv("SteamAppId") ? (uint32_t)strtoul(getenv("SteamAppId"), NULL, 10)
                                  : (uint32_t)read_number("steam_appid.txt");
    if (app_id == 0)
    {
        fprintf(stderr, "[steam_api stub] no app id: set SteamAppId or put steam_appid.txt in the cwd\n");
        return false;
    }

    ready = true;
    return true;
}

void SteamAPI_Shutdown(void) { ready = false; }

void SteamAPI_RunCallbacks(void)
{
    for (uint32_t i = 0; i < download_count; i++)
    {
        uint64_t step = (download_total[i] + 3) / 4;
        download_done[i] = download_total[i] - download_done[i] > step ? download_done[i] + step : download_total[i];
        if (download_done[i] == download_total[i])
        {
            download_count--;
            download_ids[i] = download_ids[download_count];
            download_done[i] = download_done[download_count];
            download_total[i--] = download_total[download_count];
        }
    }
}

void *SteamAPI_SteamUGC_v017(void) { return ready ? &ugc : NULL; }
void *SteamAPI_SteamUser_v023(void) { return ready ? &user : NULL; }
void *SteamAPI_SteamApps_v008(void) { return ready ? &apps : NULL; }

uint64_t SteamAPI_ISteamUser_GetSteamID(void *self)
{
    char path[4200], text[65536];
    (void)self;
    snprintf(path, sizeof path, "%s/config/loginusers.vdf", root);
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    size_t length = fread(text, 1, sizeof text - 1, file);
    fclose(file);
    text[length] = 0;
    for (char *entry = strstr(text, "\"7656"); entry; entry = strstr(entry + 1, "\"7656"))
    {
        char *end = strchr(entry, '}'), *mark = strstr(entry, "\"MostRecent\"");
        int recent = 0;
        if (end && mark && mark < end && sscanf(mark, "\"MostRecent\" \"%d\"", &recent) == 1 && recent == 1)
            return strtoull(entry + 1, NULL, 10);
    }
    return 0;
}

uint32_t SteamAPI_ISteamUser_GetAuthTicketForWebApi(void *self, const char *identity)
{
    (void)self; (void)identity;
    return ready ? ++last_ticket : 0;
}

uint64_t SteamAPI_ISteamUGC_SubscribeItem(void *self, uint64_t id)
{
    (void)self;
    if (id == 0 || subscribed_count == MAX_ITEMS) return 0;
    if (find(subscribed, subscribed_count, id) < 0) subscribed[subscribed_count++] = id;
    return ((uint64_t)1 << 32) | subscribed_count;
}

uint64_t SteamAPI_ISteamUGC_UnsubscribeItem(void *self, uint64_t id)
{
    (void)self;
    int index = find(subscribed, subscribed_count, id);
    if (index < 0) return 0;
    subscribed[index] = subscribed[--subscribed_count];
    return ((uint64_t)2 << 32) | subscribed_count;
}

bool SteamAPI_ISteamUGC_DownloadItem(void *self, uint64_t id, bool high_priority)
{
    char folder[4200];
    uint64_t bytes = 0;
    uint32_t stamp;
    (void)self; (void)high_priority;
    int index = find(download_ids, download_count, id);
    if (id == 0 || (index < 0 && download_count == MAX_ITEMS)) return false;
    if (index < 0) index = (int)download_count++;
    item_on_disk(id, folder, sizeof folder, &bytes, &stamp);
    download_ids[index] = id;
    download_done[index] = 0;
    download_total[index] = bytes;
    return true;
}

uint32_t SteamAPI_ISteamUGC_GetItemState(void *self, uint64_t id)
{
    char folder[4200];
    uint64_t bytes;
    uint32_t stamp;
    (void)self;
    return (find(subscribed, subscribed_count, id) >= 0 ? 1u : 0u)
        | (item_on_disk(id, folder, sizeof folder, &bytes, &stamp) ? 4u : 0u)
        | (find(download_ids, download_count, id) >= 0 ? 16u : 0u);
}

uint32_t SteamAPI_ISteamUGC_GetNumSubscribedItems(void *self)
{
    (void)self;
    return subscribed_count;
}

uint32_t SteamAPI_ISteamUGC_GetSubscribedItems(void *self, uint64_t *ids, uint32_t max_entries)
{
    uint32_t count = max_entries < subscribed_count ? max_entries : subscribed_count;
    (void)self;
    memcpy(ids, subscribed, count * sizeof ids[0]);
    return count;
}

bool SteamAPI_ISteamUGC_GetItemInstallInfo(void *self, uint64_t id, uint64_t *size_on_disk, char *folder,
    uint32_t folder_size, uint32_t *time_stamp)
{
    char path[4200];
    (void)self;
    *size_on_disk = 0;
    *time_stamp = 0;
    if (!item_on_disk(id, path, sizeof path, size_on_disk, time_stamp)) return false;
    snprintf(folder, folder_size, "%s", path);
    return true;
}

bool SteamAPI_ISteamUGC_GetItemDownloadInfo(void *self, uint64_t id, uint64_t *downloaded, uint64_t *total)
{
    int index = find(download_ids, download_count, id);
    (void)self;
    *downloaded = index < 0 ? 0 : download_done[index];
    *total = index < 0 ? 0 : download_total[index];
    return index >= 0;
}

/* 0: not listed, 1: owned, 2: owned and installed. */
static int dlc_status(uint32_t id)
{
    char path[4200], state[16];
    unsigned int listed;
    int status = 0;
    snprintf(path, sizeof path, "%s/dlc.txt", library_dir);
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    while (status == 0 && fscanf(file, "%u %15s", &listed, state) == 2)
        if (listed == id) status = strcmp(state, "installed") == 0 ? 2 : 1;
    fclose(file);
    return status;
}

bool SteamAPI_ISteamApps_BIsSubscribedApp(void *self, uint32_t id) { (void)self; return dlc_status(id) >= 1; }
bool SteamAPI_ISteamApps_BIsDlcInstalled(void *self, uint32_t id) { (void)self; return dlc_status(id) == 2; }
