/* Stand-in for welveLio.dll, the maker's native connector to Recorder and Mocap Studio, written from
   NativeApi.cs and Connection.cs. A program listens on $TMPDIR/welveLio-NAME.sock; one message a line:
   the command goes out, "R <json>" (response) and "E <json>" (event) come back. */
#include <fcntl.h>
#include <iconv.h>
#include <pthread.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

enum { OK = 0, INVALID_PARAMETER = 2, CONNECTION_BROKEN = 4, CANNOT_START_APP = 5, CANNOT_CONNECT = 6 };

typedef void (*EventCallback)(void *connectionHandle, uint16_t *jsonEvent);

typedef struct
{
    int closed;
    FILE *in;
    EventCallback callback;
    uint16_t *response;
    pthread_t reader;
    pthread_mutex_t turn, lock;
    pthread_cond_t changed;
} Connection;

extern char **environ;


static char *convert(const char *to, const char *from, const char *text, size_t length)
{
    iconv_t cd = iconv_open(to, from);
    char *out = calloc(length * 2 + 2, 1), *in = (char *)text, *next = out;
    size_t left = length * 2;
    iconv(cd, &in, &length, &next, &left);
    iconv_close(cd);
    return out;
}


static char *to_utf8(const uint16_t *text)
{
    size_t n = 0;
    while (text[n])
        n++;
    return convert("UTF-8", "UTF-16LE", (const char *)text, n * 2);
}


static uint16_t *to_utf16(const char *text)
{
    return (uint16_t *)convert("UTF-16LE", "UTF-8", text, strlen(text));
}


static uint16_t *find_path(const char *setting)
{
    return getenv(setting) ? to_utf16(getenv(setting)) : NULL;
}


uint16_t *zalleLix_GetRecorderProgramPath(void)
{
    return find_path("WELVELIO_RECORDER");
}


uint16_t *zalleLix_GetMocapStudioProgramPath(void)
{
    return find_path("WELVELIO_MOCAPSTUDIO");
}


int zalleLix_Free(void *ptr)
{
    free(ptr);
    return 1;
}


static void *read_messages(void *arg)
{
    Connection *c = arg;
    char *line = NULL;
    size_t size = 0;
    ssize_t n;

    while ((n = getline(&line, &size, c->in)) > 2)
    {
        line[n - 1] = '\0';
        if (line[0] == 'E')
            c->callback(c, to_utf16(line + 2));
        else
        {
            pthread_mutex_lock(&c->lock);
            c->response = to_utf16(line + 2);
            pthread_cond_signal(&c->changed);
            pthread_mutex_unlock(&c->lock);
        }
    }
    pthread_mutex_lock(&c->lock);
    c->closed = 1;
    pthread_cond_signal(&c->changed);
    pthread_mutex_unlock(&c->lock);
    free(line);
    return NULL;
}


static int try_connect(const struct sockaddr_un *address)
{
    int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (connect(fd, (const struct sockaddr *)address, sizeof *address) == 0)
        return fd;
    close(fd);
    return -1;
}


static int connect_to(const char *name, const char *setting, const uint16_t *executablePath,
                      EventCallback callback, void **connectionHandle, int suppressAutoStart)
{
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    const char *tmp = getenv("TMPDIR");
    snprintf(address.sun_path, sizeof address.sun_path, "%s/welveLio-%s.sock", tmp ? tmp : "/tmp", name);
    *connectionHandle = NULL;

    int fd = try_connect(&address);
    if (fd < 0)
    {
        if (suppressAutoStart)
            return CANNOT_CONNECT;
        char *path = executablePath ? to_utf8(executablePath) : getenv(setting) ? strdup(getenv(setting)) : NULL;
        if (!path)
            return CANNOT_START_APP;
        char *argv[] = { path, address.sun_path, NULL };
        posix_spawn_file_actions_t actions;
        posix_spawn_file_actions_init(&actions);
        for (int i = 0; i < 3; i++)
            posix_spawn_file_actions_addopen(&actions, i, "/dev/null", i ? O_WRONLY : O_RDONLY, 0);
        pid_t pid;
        int failed = posix_spawn(&pid, path, &actions, NULL, argv, environ);
        posix_spawn_file_actions_destroy(&actions);
        free(path);
        if (failed)
            return CANNOT_START_APP;
        for (int i = 0; i < 100 && (fd = try_connect(&address)) < 0; i++)
            usleep(100000);
        if (fd < 0)
            return CANNOT_CONNECT;
    }

    Connection *c = calloc(1, sizeof *c);
    c->in = fdopen(fd, "r");
    c->callback = callback;
    pthread_mutex_init(&c->turn, NULL);
    pthread_mutex_init(&c->lock, NULL);
    pthread_cond_init(&c->changed, NULL);
    pthread_create(&c->reader, NULL, read_messages, c);
    *connectionHandle = c;
    return OK;
}


int zalleLix_ConnectToRecorder(const uint16_t *executablePath, EventCallback eventCallback, void **connectionHandle, int suppressAutoStart)
{
    return connect_to("Recorder", "WELVELIO_RECORDER", executablePath, eventCallback, connectionHandle, suppressAutoStart);
}


int zalleLix_ConnectToMocapStudio(const uint16_t *executablePath, EventCallback eventCallback, void **connectionHandle, int suppressAutoStart)
{
    return connect_to("MocapStudio", "WELVELIO_MOCAPSTUDIO", executablePath, eventCallback, connectionHandle, suppressAutoStart);
}


int zalleLix_ExecuteCommand(void *connection, const uint16_t *jsonCommand, uint16_t **jsonResponse)
{
    Connection *c = connection;
    *jsonResponse = NULL;
    if (!c || !jsonCommand)
        return INVALID_PARAMETER;

    char *line = to_utf8(jsonCommand);
    size_t length = strlen(line);
    for (char *p = line; *p; p++)
        if (*p == '\n' || *p == '\r')
            *p = ' ';
    line[length] = '\n';

    pthread_mutex_lock(&c->turn);
    int sent = send(fileno(c->in), line, length + 1, MSG_NOSIGNAL) == (ssize_t)length + 1;
    pthread_mutex_lock(&c->lock);
    while (sent && !c->response && !c->closed)
        pthread_cond_wait(&c->changed, &c->lock);
    *jsonResponse = c->response;
    c->response = NULL;
    pthread_mutex_unlock(&c->lock);
    pthread_mutex_unlock(&c->turn);
    free(line);
    return *jsonResponse ? OK : CONNECTION_BROKEN;
}


int zalleLix_Disconnect(void *connection)
{
    Connection *c = connection;
    shutdown(fileno(c->in), SHUT_RDWR);
    pthread_join(c->reader, NULL);
    fclose(c->in);
    free(c->response);
    free(c);
    return OK;
}
