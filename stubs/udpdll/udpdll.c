/* Stand-in for udpdll.dll, the native UDP library that MessageWindow calls, which can't be had here.
 * It does the library's work over one UDP socket and posts its messages to the window as Mono's X11
 * forms take them: a ClientMessage of type "_SWF_PostMessageAtom" with {hwnd, msg, wParam, lParam}.
 * Every station also answers registrations, so it is the login server of those who register with it.
 * Control datagrams begin with 0x01 and a letter: 'R'egister, 'X' unregister, 'A'ccepted, 'U'sers,
 * 'F'orward. Posted pointers lie below 2 GiB, as format-32 ClientMessage values cross X in 32 bits. */
#include <X11/Xlib.h>
#include <arpa/inet.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

#define WM_USER 1024
#define WM_SWAN_MESSAGE (WM_USER + 999)
#define WM_SWAN_LOG (WM_USER + 1000)
#define WM_SWAN_STATUS (WM_USER + 1001)
#define WM_SWANSERVERCHANGE 100
#define WM_SWANUSERCHANGE 101
#define WM_SWANCLIENTCHANGE 102
enum { SERVERS, USERS, CLIENTS };
#define MAXPEERS 64
#define SLOTS 32
#define SLOTSIZE 65536

typedef struct {
    char name[40], ip[16], innerIp[16];
    uint16_t port, innerPort;
    char loginName[40], loginIp[16];
    uint16_t loginPort;
    int contacted, unResponTime;
} PEERINFO;

/* Posted buffers go round a ring of slots, so one stays valid until the window has read it. */
static struct {
    char slots[SLOTS][SLOTSIZE];
} *low;
static PEERINFO lists[3][MAXPEERS], copies[3][MAXPEERS];
static int counts[3], nextSlot, sock = -1, stopping;
static pthread_t receiver;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER, xlock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static Window window;
static Atom postAtom;
static char localName[40], localAddr[16];

static void post(long msg, long wParam, long lParam)
{
    XEvent e;
    if (!display)
        return;
    memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage;
    e.xclient.window = window;
    e.xclient.message_type = postAtom;
    e.xclient.format = 32;
    e.xclient.data.l[0] = window;
    e.xclient.data.l[1] = msg;
    e.xclient.data.l[2] = wParam;
    e.xclient.data.l[3] = lParam;
    pthread_mutex_lock(&xlock);
    XSendEvent(display, window, False, 0, &e);
    XFlush(display);
    pthread_mutex_unlock(&xlock);
}

static void postCopy(long msg, const void *data, int size)
{
    char *slot = low->slots[nextSlot++ % SLOTS];
    memcpy(slot, data, size);
    post(msg, (long)slot, size);
}

static struct sockaddr_in address(const char *ip, uint16_t port)
{
    struct sockaddr_in a;
    memset(&a, 0, sizeof a);
    a.sin_family = AF_INET;
    a.sin_port = htons(port);
    a.sin_addr.s_addr = ip[0] ? inet_addr(ip) : INADDR_ANY;
    return a;
}

static void sendTo(const void *data, int size, const char *ip, uint16_t port)
{
    struct sockaddr_in a = address(ip, port);
    sendto(sock, data, size, 0, (struct sockaddr *)&a, sizeof a);
}

static void control(char type, const void *body, int size, const char *ip, uint16_t port)
{
    char d[2 + sizeof lists[0]] = {1, type};
    memcpy(d + 2, body, size);
    sendTo(d, size + 2, ip, port);
}

static struct sockaddr_in bound(void)
{
    struct sockaddr_in a;
    socklen_t n = sizeof a;
    memset(&a, 0, sizeof a);
    getsockname(sock, (struct sockaddr *)&a, &n);
    return a;
}

/* This station as a record: itself its own peer, inner address and login server. */
static PEERINFO self(void)
{
    PEERINFO p;
    struct sockaddr_in a = bound();
    memset(&p, 0, sizeof p);
    strcpy(p.name, localName);
    inet_ntop(AF_INET, &a.sin_addr, p.ip, sizeof p.ip);
    p.port = ntohs(a.sin_port);
    strcpy(p.innerIp, p.ip);
    p.innerPort = p.port;
    strcpy(p.loginName, localName);
    strcpy(p.loginIp, p.ip);
    p.loginPort = p.port;
    return p;
}

static int find(int list, const char *ip, uint16_t port)
{
    int i;
    for (i = 0; i < counts[list]; i++)
        if (lists[list][i].port == port && !strcmp(lists[list][i].ip, ip))
            return i;
    return -1;
}

/* Adds the record, or refreshes the one with the same address and port. */
static void put(int list, PEERINFO *p, const char *ip, uint16_t port)
{
    int i;
    strcpy(p->ip, ip);
    p->port = port;
    pthread_mutex_lock(&lock);
    i = find(list, ip, port);
    if (i < 0 && counts[list] < MAXPEERS)
        i = counts[list]++;
    if (i >= 0)
        lists[list][i] = *p;
    pthread_mutex_unlock(&lock);
}

static void drop(int list, int i)
{
    pthread_mutex_lock(&lock);
    lists[list][i] = lists[list][--counts[list]];
    pthread_mutex_unlock(&lock);
}

static void sendUsers(void)
{
    int i;
    for (i = 0; i < counts[CLIENTS]; i++)
        control('U', lists[CLIENTS], counts[CLIENTS] * sizeof(PEERINFO), lists[CLIENTS][i].ip, lists[CLIENTS][i].port);
}

static void controlReceived(char type, char *body, int size, const char *ip, uint16_t port)
{
    PEERINFO p, me = self();
    char line[128];
    int i, n;
    if (type == 'R' && size >= (int)sizeof p) {
        memcpy(&p, body, sizeof p);
        strcpy(p.loginName, me.loginName);
        strcpy(p.loginIp, me.loginIp);
        p.loginPort = me.loginPort;
        put(CLIENTS, &p, ip, port);
    } else if (type == 'X' && (i = find(CLIENTS, ip, port)) >= 0) {
        p = lists[CLIENTS][i];
        drop(CLIENTS, i);
    } else if (type == 'A' && size >= (int)sizeof p) {
        memcpy(&p, body, sizeof p);
        put(SERVERS, &p, ip, port);
        post(WM_SWAN_STATUS, WM_SWANSERVERCHANGE, 0);
        return;
    } else if (type == 'U') {
        pthread_mutex_lock(&lock);
        counts[USERS] = size / sizeof p > MAXPEERS ? MAXPEERS : size / sizeof p;
        memcpy(lists[USERS], body, counts[USERS] * sizeof p);
        pthread_mutex_unlock(&lock);
        post(WM_SWAN_STATUS, WM_SWANUSERCHANGE, 0);
        return;
    } else if (type == 'F' && (n = strnlen(body, size)) < size) {
        if (!strcmp(body, localName))
            postCopy(WM_SWAN_MESSAGE, body + n + 1, size - n - 1);
        else
            for (i = 0; i < counts[CLIENTS]; i++)
                if (!strcmp(lists[CLIENTS][i].name, body))
                    sendTo(body + n + 1, size - n - 1, lists[CLIENTS][i].ip, lists[CLIENTS][i].port);
        return;
    } else
        return;
    post(WM_SWAN_STATUS, WM_SWANCLIENTCHANGE, 0);
    n = snprintf(line, sizeof line, "%s %s %s:%u", p.name, type == 'R' ? "came from" : "left from", ip, port);
    postCopy(WM_SWAN_LOG, line, n);
    if (type == 'R')
        control('A', &me, sizeof me, ip, port);
    else
        control('U', NULL, 0, ip, port);
    sendUsers();
}

static void *receive(void *unused)
{
    static char d[SLOTSIZE];
    struct sockaddr_in from;
    socklen_t fromSize;
    char ip[16];
    int n;
    while (!stopping) {
        fromSize = sizeof from;
        n = recvfrom(sock, d, sizeof d - 1, 0, (struct sockaddr *)&from, &fromSize);
        if (n <= 0)
            continue;
        d[n] = 0;
        if (d[0] != 1) {
            postCopy(WM_SWAN_MESSAGE, d, n);
        } else if (n >= 2) {
            inet_ntop(AF_INET, &from.sin_addr, ip, sizeof ip);
            controlReceived(d[1], d + 2, n - 2, ip, ntohs(from.sin_port));
        }
    }
    return unused;
}

static void stop(void)
{
    if (sock < 0)
        return;
    stopping = 1;
    shutdown(sock, SHUT_RDWR);
    pthread_join(receiver, NULL);
    close(sock);
    sock = -1;
}

int initInstance(void)
{
    if (!low) {
        low = mmap((void *)0x10000000, sizeof *low, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
        if (low == MAP_FAILED)
            low = NULL;
    }
    return low != NULL;
}

int clearInstance(void)
{
    stop();
    memset(counts, 0, sizeof counts);
    return 1;
}

void setRevWindowsHandle(void *hWnd)
{
    if (!display)
        display = XOpenDisplay(NULL);
    if (display)
        postAtom = XInternAtom(display, "_SWF_PostMessageAtom", False);
    window = (Window)hWnd;
}

void setLocalName(const char *name)
{
    snprintf(localName, sizeof localName, "%s", name);
}

void setLocalAddr(const char *ip)
{
    snprintf(localAddr, sizeof localAddr, "%s", ip);
}

int bindPort(uint16_t port)
{
    struct sockaddr_in a = address(localAddr, port);
    int s = socket(AF_INET, SOCK_DGRAM, 0);
    if (s < 0 || bind(s, (struct sockaddr *)&a, sizeof a) < 0) {
        if (s >= 0)
            close(s);
        return 0;
    }
    stop();
    sock = s;
    stopping = 0;
    pthread_create(&receiver, NULL, receive, NULL);
    return 1;
}

uint16_t autoBind(uint16_t start, uint16_t end)
{
    unsigned port;
    for (port = start; port <= end; port++)
        if (bindPort(port))
            return port;
    return 0;
}

char *getAddrForPeer(void)
{
    return strdup(self().ip);
}

uint16_t getPortForPeer(void)
{
    return self().port;
}

void sendDataToServer(const char *data, int size, const char *ip, uint16_t port)
{
    sendTo(data, size, ip, port);
}

void sendDataToClient(const char *data, int size, const char *ip, uint16_t port)
{
    sendTo(data, size, ip, port);
}

void regToServer(const char *ip, uint16_t port)
{
    PEERINFO me = self();
    control('R', &me, sizeof me, ip, port);
}

void unRegFromServer(const char *ip, uint16_t port)
{
    int i;
    control('X', NULL, 0, ip, port);
    if ((i = find(SERVERS, ip, port)) >= 0)
        drop(SERVERS, i);
    post(WM_SWAN_STATUS, WM_SWANSERVERCHANGE, 0);
}

/* To a live user straight; else through its login server, which hands it on to that name. */
void sendDataToLiveUser(const char *data, int size, const char *destIP, uint16_t port, const char *destName,
                        const char *loginServerIP, uint16_t loginServerPort)
{
    int i, n = strlen(destName) + 1;
    char *d;
    for (i = 0; i < counts[USERS]; i++)
        if (!strcmp(lists[USERS][i].name, destName)) {
            sendTo(data, size, destIP, port);
            return;
        }
    d = malloc(n + 2 + size);
    d[0] = 1;
    d[1] = 'F';
    memcpy(d + 2, destName, n);
    memcpy(d + 2 + n, data, size);
    sendTo(d, n + 2 + size, loginServerIP, loginServerPort);
    free(d);
}

static PEERINFO *copy(int list, int *num)
{
    pthread_mutex_lock(&lock);
    *num = counts[list];
    memcpy(copies[list], lists[list], counts[list] * sizeof(PEERINFO));
    pthread_mutex_unlock(&lock);
    return copies[list];
}

PEERINFO *getServerList(int *num) { return copy(SERVERS, num); }
PEERINFO *getLiveUserList(int *num) { return copy(USERS, num); }
PEERINFO *getClientList(int *num) { return copy(CLIENTS, num); }
