// CppPipes.dll: the native client that Genie.Pipes.PipeClient wraps. It does the client's half of
// the protocol that PipeServer.ListenForClients and PipeServer.Read implement, over named kernel
// objects whose names start with "Local\<pipe name>" or "Global\<pipe name>".
#include <windows.h>
#include <stdlib.h>
#include <string.h>
#include <wchar.h>

// Must match PipeServer.BUFFER_SIZE and PipeServer.CHUNK_SIZE.
static const size_t BUFFER_SIZE = 4096;
static const size_t CHUNK_SIZE = BUFFER_SIZE - 50;
// The chunk header: the chunk's byte count as ten UTF-16 hexadecimal digits.
static const size_t HEADER_CHARS = 10;
static const size_t NAME_LEN = MAX_PATH;
// How often a wait checks that the server still lives.
static const DWORD POLL_MS = 100;

// Must match MessageDeliveryOption.
static const int SKIP_IF_BUSY = 1;

struct PipeClient
{
    wchar_t prefix[NAME_LEN];
    HANDLE alive;
    HANDLE map;
    BYTE* view;
    HANDLE clientWrite;
    HANDLE serverRead;
    HANDLE clientDone;
    // The last chunk sent has not been read by the server yet.
    bool pending;
};

// Builds "<prefix><suffix>", followed by the slot number when it is not negative.
static void Name(const PipeClient* client, wchar_t* name, const wchar_t* suffix, int slot)
{
    if (slot < 0)
        _snwprintf(name, NAME_LEN - 1, L"%ls%ls", client->prefix, suffix);
    else
        _snwprintf(name, NAME_LEN - 1, L"%ls%ls%d", client->prefix, suffix, slot);
    name[NAME_LEN - 1] = 0;
}

static HANDLE OpenSlotEvent(const PipeClient* client, const wchar_t* suffix, int slot)
{
    wchar_t name[NAME_LEN];
    Name(client, name, suffix, slot);
    return OpenEventW(EVENT_MODIFY_STATE | SYNCHRONIZE, FALSE, name);
}

// The server's listener thread holds the "_server" mutex while the server lives: a mutex that
// can't be opened, or that can be taken (free or abandoned), means that the server has gone.
static bool ServerAlive(const PipeClient* client)
{
    wchar_t name[NAME_LEN];
    Name(client, name, L"_server", -1);
    HANDLE server = OpenMutexW(SYNCHRONIZE | MUTEX_MODIFY_STATE, FALSE, name);
    if (server == NULL)
        return false;
    bool alive = WaitForSingleObject(server, 0) == WAIT_TIMEOUT;
    if (!alive)
        ReleaseMutex(server);
    CloseHandle(server);
    return alive;
}

// Waits for the event as long as the server lives.
static bool WaitWhileServerAlive(const PipeClient* client, HANDLE event)
{
    while (WaitForSingleObject(event, POLL_MS) != WAIT_OBJECT_0)
        if (!ServerAlive(client))
            return false;
    return true;
}

static void CloseSlot(PipeClient* client)
{
    if (client->alive != NULL)
        ReleaseMutex(client->alive);
    if (client->view != NULL)
        UnmapViewOfFile(client->view);
    client->view = NULL;
    client->pending = false;
    HANDLE* handles[] = {&client->alive, &client->map, &client->clientWrite, &client->serverRead, &client->clientDone};
    for (HANDLE* handle : handles)
    {
        if (*handle != NULL)
            CloseHandle(*handle);
        *handle = NULL;
    }
}

extern "C" __declspec(dllexport) PipeClient* __cdecl CreatePipeClient(const wchar_t* pipeName, BOOL bUseLocalEvent)
{
    PipeClient* client = (PipeClient*) calloc(1, sizeof(PipeClient));
    if (client == NULL)
        return NULL;
    _snwprintf(client->prefix, NAME_LEN - 1, L"%ls\\%ls", bUseLocalEvent ? L"Local" : L"Global", pipeName);
    return client;
}

extern "C" __declspec(dllexport) void __cdecl DestroyPipeClient(PipeClient* client)
{
    if (client == NULL)
        return;
    CloseSlot(client);
    free(client);
}

// Waits for the listener to offer a free slot, claims it and tells the listener through
// "_connect"; returns FALSE when no server of this name runs.
extern "C" __declspec(dllexport) BOOL __cdecl ConnectPipeClient(PipeClient* client)
{
    if (client == NULL)
        return FALSE;
    if (client->view != NULL)
        return TRUE;

    wchar_t name[NAME_LEN];
    Name(client, name, L"_listener", -1);
    HANDLE listener = OpenEventW(SYNCHRONIZE, FALSE, name);
    if (listener == NULL)
        return FALSE;
    bool offered = WaitWhileServerAlive(client, listener);
    CloseHandle(listener);
    if (!offered)
        return FALSE;

    // The offered slot's number: ten UTF-16 decimal digits.
    int slot = -1;
    Name(client, name, L"", -1);
    HANDLE slotMap = OpenFileMappingW(FILE_MAP_READ, FALSE, name);
    if (slotMap != NULL)
    {
        const wchar_t* view = (const wchar_t*) MapViewOfFile(slotMap, FILE_MAP_READ, 0, 0, 0);
        if (view != NULL)
        {
            wchar_t digits[HEADER_CHARS + 1] = {0};
            memcpy(digits, view, HEADER_CHARS * sizeof(wchar_t));
            slot = _wtoi(digits);
            UnmapViewOfFile(view);
        }
        CloseHandle(slotMap);
    }

    if (slot >= 0)
    {
        Name(client, name, L"_alive", slot);
        client->alive = CreateMutexW(NULL, TRUE, name);
        Name(client, name, L"_", slot);
        client->map = OpenFileMappingW(FILE_MAP_ALL_ACCESS, FALSE, name);
        if (client->map != NULL)
            client->view = (BYTE*) MapViewOfFile(client->map, FILE_MAP_ALL_ACCESS, 0, 0, BUFFER_SIZE);
        client->clientWrite = OpenSlotEvent(client, L"_cwrite", slot);
        client->serverRead = OpenSlotEvent(client, L"_sread", slot);
        client->clientDone = OpenSlotEvent(client, L"_cdone", slot);
    }
    bool connected = client->alive != NULL && client->view != NULL && client->clientWrite != NULL
                     && client->serverRead != NULL && client->clientDone != NULL;
    if (!connected)
        CloseSlot(client);

    // Set in any case, so that the listener offers its next slot; without the alive mutex the
    // server drops this one.
    HANDLE connect = OpenSlotEvent(client, L"_connect", -1);
    if (connect != NULL)
    {
        SetEvent(connect);
        CloseHandle(connect);
    }
    return connected ? TRUE : FALSE;
}

// Writes the message in chunks of at most CHUNK_SIZE bytes of text, each after a header with its
// byte count; returns FALSE only when the server has gone.
extern "C" __declspec(dllexport) BOOL __cdecl SendPipeMessage(PipeClient* client, const wchar_t* message, int option)
{
    if (client == NULL || client->view == NULL || !ServerAlive(client))
        return FALSE;

    if (client->pending)
    {
        if (option == SKIP_IF_BUSY)
        {
            if (WaitForSingleObject(client->serverRead, 0) != WAIT_OBJECT_0)
                return TRUE;
        }
        else if (!WaitWhileServerAlive(client, client->serverRead))
            return FALSE;
        client->pending = false;
    }

    if (message == NULL)
        message = L"";
    size_t left = wcslen(message);
    const size_t most = CHUNK_SIZE / sizeof(wchar_t);
    while (true)
    {
        size_t count = left < most ? left : most;
        if (count < left && IS_HIGH_SURROGATE(message[count - 1]))
            count--;

        wchar_t header[HEADER_CHARS];
        size_t bytes = count * sizeof(wchar_t);
        for (size_t i = HEADER_CHARS; i-- > 0; bytes >>= 4)
            header[i] = L"0123456789ABCDEF"[bytes & 15];
        memcpy(client->view, header, sizeof(header));
        memcpy(client->view + sizeof(header), message, count * sizeof(wchar_t));
        message += count;
        left -= count;

        // The server samples "_cdone" when "_cwrite" wakes it, so it is set first.
        if (left == 0)
            SetEvent(client->clientDone);
        SetEvent(client->clientWrite);
        client->pending = true;
        if (left == 0)
            return TRUE;
        if (!WaitWhileServerAlive(client, client->serverRead))
            return FALSE;
        client->pending = false;
    }
}
