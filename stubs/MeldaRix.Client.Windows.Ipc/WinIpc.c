/* Stand-in for the product's native MeldaRix.Client.Windows.Ipc.dll: the same exports over local Unix-domain sockets. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <unistd.h>

/* The result codes of SfResult (Enums/SfResult.cs). */
typedef uint32_t SfResult;
#define SfSuccess 0u
#define SfError_NoMemory 0xA0000001u
#define SfError_NullPointer 0xA0000002u
#define SfError_BadArgument 0xA0000003u
#define SfError_IpcCancelled 0xA0000004u
#define SfError_IpcNotFound 0xA0000005u
#define SfError_IpcNameTooLong 0xA0000006u
#define SfError_IpcEnded 0xA0000007u
/* Any other failure of the system: its errno above this base. */
#define SFError_SystemBase 0xA1000000u

#define EXPORT __attribute__((visibility("default")))
#define MAX_HANDLES 256

/*
 * A handle is a socket: a listening one after WinIpcBind, a connected one after WinIpcAccept or
 * WinIpcConnect. Ids only grow, so a destroyed handle's id never names another. WinIpcDestroy
 * wakes any call blocked on the handle through its wake pipe; the socket is closed once the last
 * such call has returned.
 */
typedef struct
{
    int id;
    int fd;
    int wake[2];
    int users;
    int destroyed;
    char path[sizeof(((struct sockaddr_un *)0)->sun_path)];
} Handle;

static pthread_mutex_t handlesLock = PTHREAD_MUTEX_INITIALIZER;
static Handle handles[MAX_HANDLES];
static int nextId = 1;
static int initializeCount;

static SfResult FromErrno(int error)
{
    switch (error)
    {
        case ENOMEM:
        case ENOBUFS:
            return SfError_NoMemory;
        case ENOENT:
        case ECONNREFUSED:
            return SfError_IpcNotFound;
        case ENAMETOOLONG:
            return SfError_IpcNameTooLong;
        case EPIPE:
        case ECONNRESET:
            return SfError_IpcEnded;
        case EBADF:
        case EINVAL:
            return SfError_BadArgument;
        default:
            return SFError_SystemBase + (SfResult)error;
    }
}

/* Closes the handle's descriptors and frees its slot; the caller holds handlesLock. */
static void FreeHandle(Handle *handle)
{
    if (handle->fd != -1)
    {
        close(handle->fd);
    }

    if (handle->path[0] != '\0')
    {
        unlink(handle->path);
    }

    close(handle->wake[0]);
    close(handle->wake[1]);
    memset(handle, 0, sizeof(*handle));
}

/* Marks the handle destroyed and wakes its blocked calls; the caller holds handlesLock. */
static void DestroyHandle(Handle *handle)
{
    handle->destroyed = 1;
    if (write(handle->wake[1], "x", 1) < 0)
    {
        /* The pipe is only ever written once per handle, so it cannot be full. */
    }

    if (handle->fd != -1)
    {
        /* The peer of a connection reads the end of it. */
        shutdown(handle->fd, SHUT_RDWR);
    }

    if (handle->users == 0)
    {
        FreeHandle(handle);
    }
}

static Handle *NewHandle(int fd)
{
    Handle *handle = NULL;
    pthread_mutex_lock(&handlesLock);
    for (int i = 0; i < MAX_HANDLES; i++)
    {
        if (handles[i].id == 0)
        {
            handle = &handles[i];
            break;
        }
    }

    if (handle != NULL && pipe2(handle->wake, O_CLOEXEC) == 0)
    {
        handle->id = nextId++;
        handle->fd = fd;
    }
    else
    {
        handle = NULL;
    }

    pthread_mutex_unlock(&handlesLock);
    return handle;
}

/* The live handle with the id, held until Release; NULL when there is none. */
static Handle *Acquire(int id)
{
    Handle *handle = NULL;
    pthread_mutex_lock(&handlesLock);
    for (int i = 0; i < MAX_HANDLES; i++)
    {
        if (id != 0 && handles[i].id == id && !handles[i].destroyed)
        {
            handle = &handles[i];
            handle->users++;
            break;
        }
    }

    pthread_mutex_unlock(&handlesLock);
    return handle;
}

static void Release(Handle *handle)
{
    pthread_mutex_lock(&handlesLock);
    handle->users--;
    if (handle->destroyed && handle->users == 0)
    {
        FreeHandle(handle);
    }

    pthread_mutex_unlock(&handlesLock);
}

/* Waits until the socket is ready for the events or the handle is destroyed. */
static SfResult Wait(Handle *handle, short events)
{
    struct pollfd fds[2] = { { handle->fd, events, 0 }, { handle->wake[0], POLLIN, 0 } };
    for (;;)
    {
        if (poll(fds, 2, -1) < 0)
        {
            if (errno == EINTR)
            {
                continue;
            }

            return FromErrno(errno);
        }

        if (fds[1].revents != 0 || handle->destroyed)
        {
            return SfError_IpcCancelled;
        }

        return SfSuccess;
    }
}

static SfResult SendAll(Handle *handle, const unsigned char *buffer, size_t length)
{
    while (length > 0)
    {
        SfResult result = Wait(handle, POLLOUT);
        if (result != SfSuccess)
        {
            return result;
        }

        ssize_t sent = send(handle->fd, buffer, length, MSG_NOSIGNAL | MSG_DONTWAIT);
        if (sent < 0)
        {
            if (errno == EINTR || errno == EAGAIN || errno == EWOULDBLOCK)
            {
                continue;
            }

            return FromErrno(errno);
        }

        buffer += sent;
        length -= (size_t)sent;
    }

    return SfSuccess;
}

static SfResult ReceiveAll(Handle *handle, unsigned char *buffer, size_t length)
{
    while (length > 0)
    {
        SfResult result = Wait(handle, POLLIN);
        if (result != SfSuccess)
        {
            return result;
        }

        ssize_t received = recv(handle->fd, buffer, length, MSG_DONTWAIT);
        if (received == 0)
        {
            return SfError_IpcEnded;
        }

        if (received < 0)
        {
            if (errno == EINTR || errno == EAGAIN || errno == EWOULDBLOCK)
            {
                continue;
            }

            return FromErrno(errno);
        }

        buffer += received;
        length -= (size_t)received;
    }

    return SfSuccess;
}

/* The socket of a pipe name: a file of that name in the session's runtime directory. */
static SfResult GetAddress(const unsigned char *ipcName, struct sockaddr_un *address)
{
    const char *directory = getenv("XDG_RUNTIME_DIR");
    if (directory == NULL || directory[0] == '\0')
    {
        directory = "/tmp";
    }

    memset(address, 0, sizeof(*address));
    address->sun_family = AF_UNIX;
    int length = snprintf(address->sun_path, sizeof(address->sun_path), "%s/%s", directory, (const char *)ipcName);
    if (length < 0 || (size_t)length >= sizeof(address->sun_path))
    {
        return SfError_IpcNameTooLong;
    }

    return SfSuccess;
}

EXPORT SfResult WinIpcInitialize(void)
{
    pthread_mutex_lock(&handlesLock);
    initializeCount++;
    pthread_mutex_unlock(&handlesLock);
    return SfSuccess;
}

/* The last uninitialize destroys the handles still open. */
EXPORT SfResult WinIpcUninitialize(void)
{
    SfResult result = SfSuccess;
    pthread_mutex_lock(&handlesLock);
    if (initializeCount == 0)
    {
        result = SfError_BadArgument;
    }
    else if (--initializeCount == 0)
    {
        for (int i = 0; i < MAX_HANDLES; i++)
        {
            if (handles[i].id != 0 && !handles[i].destroyed)
            {
                DestroyHandle(&handles[i]);
            }
        }
    }

    pthread_mutex_unlock(&handlesLock);
    return result;
}

EXPORT SfResult WinIpcCreate(int *handle)
{
    if (handle == NULL)
    {
        return SfError_NullPointer;
    }

    Handle *created = NewHandle(-1);
    if (created == NULL)
    {
        return SfError_NoMemory;
    }

    *handle = created->id;
    return SfSuccess;
}

/*
 * Binds the handle to the pipe name. A security descriptor limits the pipe to the current user
 * and the system, which for a socket file is its owner only. The local-pipe decoration needs no
 * other place: the socket is in the session's own directory.
 */
EXPORT SfResult WinIpcBind(int handle, const unsigned char *ipcName, unsigned char ipcNameDecoration, const unsigned char *sdSddl)
{
    (void)ipcNameDecoration;
    if (ipcName == NULL)
    {
        return SfError_NullPointer;
    }

    struct sockaddr_un address;
    SfResult result = GetAddress(ipcName, &address);
    if (result != SfSuccess)
    {
        return result;
    }

    Handle *bound = Acquire(handle);
    if (bound == NULL)
    {
        return SfError_IpcNotFound;
    }

    if (bound->fd != -1)
    {
        Release(bound);
        return SfError_BadArgument;
    }

    int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (fd < 0)
    {
        result = FromErrno(errno);
    }
    else
    {
        /* A socket file left by a process that ended is taken over. */
        unlink(address.sun_path);
        if (bind(fd, (struct sockaddr *)&address, sizeof(address)) != 0
            || (sdSddl != NULL && sdSddl[0] != '\0' && chmod(address.sun_path, S_IRUSR | S_IWUSR) != 0))
        {
            result = FromErrno(errno);
            close(fd);
        }
        else
        {
            pthread_mutex_lock(&handlesLock);
            bound->fd = fd;
            strcpy(bound->path, address.sun_path);
            pthread_mutex_unlock(&handlesLock);
        }
    }

    Release(bound);
    return result;
}

EXPORT SfResult WinIpcListen(int handle)
{
    Handle *listening = Acquire(handle);
    if (listening == NULL)
    {
        return SfError_IpcNotFound;
    }

    SfResult result = listening->fd == -1 ? SfError_BadArgument
        : listen(listening->fd, SOMAXCONN) != 0 ? FromErrno(errno)
        : SfSuccess;
    Release(listening);
    return result;
}

/* Waits for a client; SfError_IpcCancelled when the server handle is destroyed meanwhile. */
EXPORT SfResult WinIpcAccept(int serverHandle, int *clientHandle)
{
    if (clientHandle == NULL)
    {
        return SfError_NullPointer;
    }

    Handle *server = Acquire(serverHandle);
    if (server == NULL)
    {
        return SfError_IpcNotFound;
    }

    SfResult result = server->fd == -1 ? SfError_BadArgument : SfSuccess;
    int fd = -1;
    while (result == SfSuccess && fd == -1)
    {
        result = Wait(server, POLLIN);
        if (result == SfSuccess)
        {
            fd = accept4(server->fd, NULL, NULL, SOCK_CLOEXEC);
            if (fd < 0 && errno != EINTR && errno != EAGAIN && errno != EWOULDBLOCK && errno != ECONNABORTED)
            {
                result = FromErrno(errno);
            }
        }
    }

    Release(server);
    if (result != SfSuccess)
    {
        return result;
    }

    Handle *client = NewHandle(fd);
    if (client == NULL)
    {
        close(fd);
        return SfError_NoMemory;
    }

    *clientHandle = client->id;
    return SfSuccess;
}

EXPORT SfResult WinIpcConnect(int handle, const unsigned char *ipcName)
{
    if (ipcName == NULL)
    {
        return SfError_NullPointer;
    }

    struct sockaddr_un address;
    SfResult result = GetAddress(ipcName, &address);
    if (result != SfSuccess)
    {
        return result;
    }

    Handle *connecting = Acquire(handle);
    if (connecting == NULL)
    {
        return SfError_IpcNotFound;
    }

    int fd = connecting->fd != -1 ? -1 : socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (connecting->fd != -1)
    {
        result = SfError_BadArgument;
    }
    else if (fd < 0 || connect(fd, (struct sockaddr *)&address, sizeof(address)) != 0)
    {
        result = FromErrno(errno);
        if (fd >= 0)
        {
            close(fd);
        }
    }
    else
    {
        pthread_mutex_lock(&handlesLock);
        connecting->fd = fd;
        pthread_mutex_unlock(&handlesLock);
    }

    Release(connecting);
    return result;
}

/* Sends one message: its length, then its bytes. */
EXPORT SfResult WinIpcSend(int handle, const unsigned char *buffer, int length)
{
    if (buffer == NULL && length > 0)
    {
        return SfError_NullPointer;
    }

    if (length < 0)
    {
        return SfError_BadArgument;
    }

    Handle *sending = Acquire(handle);
    if (sending == NULL)
    {
        return SfError_IpcNotFound;
    }

    uint32_t header = (uint32_t)length;
    SfResult result = sending->fd == -1 ? SfError_BadArgument : SendAll(sending, (const unsigned char *)&header, sizeof(header));
    if (result == SfSuccess)
    {
        result = SendAll(sending, buffer, (size_t)length);
    }

    Release(sending);
    return result;
}

/*
 * Receives one message into memory the caller frees with WinIpcReleaseMemory. SfError_IpcEnded
 * when the peer has closed the connection.
 */
EXPORT SfResult WinIpcReceive(int handle, void **buffer, int *length)
{
    if (buffer == NULL || length == NULL)
    {
        return SfError_NullPointer;
    }

    Handle *receiving = Acquire(handle);
    if (receiving == NULL)
    {
        return SfError_IpcNotFound;
    }

    uint32_t header = 0;
    unsigned char *message = NULL;
    SfResult result = receiving->fd == -1 ? SfError_BadArgument : ReceiveAll(receiving, (unsigned char *)&header, sizeof(header));
    if (result == SfSuccess && header > INT32_MAX)
    {
        result = SfError_BadArgument;
    }

    if (result == SfSuccess)
    {
        message = malloc(header > 0 ? header : 1);
        result = message == NULL ? SfError_NoMemory : ReceiveAll(receiving, message, header);
    }

    Release(receiving);
    if (result != SfSuccess)
    {
        free(message);
        return result;
    }

    *buffer = message;
    *length = (int)header;
    return SfSuccess;
}

EXPORT SfResult WinIpcReleaseMemory(void *buffer)
{
    if (buffer == NULL)
    {
        return SfError_NullPointer;
    }

    free(buffer);
    return SfSuccess;
}

EXPORT SfResult WinIpcDestroy(int handle)
{
    SfResult result = SfError_IpcNotFound;
    pthread_mutex_lock(&handlesLock);
    for (int i = 0; i < MAX_HANDLES; i++)
    {
        if (handle != 0 && handles[i].id == handle && !handles[i].destroyed)
        {
            DestroyHandle(&handles[i]);
            result = SfSuccess;
            break;
        }
    }

    pthread_mutex_unlock(&handlesLock);
    return result;
}

/* The identity of the process at the other end of a connection: its process id; 0 when unknown. */
EXPORT intptr_t WinIpcGetIdentityToken(int handle)
{
    Handle *connection = Acquire(handle);
    if (connection == NULL)
    {
        return 0;
    }

    struct ucred credentials;
    socklen_t size = sizeof(credentials);
    intptr_t token = connection->fd != -1 && getsockopt(connection->fd, SOL_SOCKET, SO_PEERCRED, &credentials, &size) == 0
        ? (intptr_t)credentials.pid
        : 0;
    Release(connection);
    return token;
}
