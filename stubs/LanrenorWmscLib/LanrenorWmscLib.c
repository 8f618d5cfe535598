/*
 * Stand-in for the product's native relay library LanrenorWmscLib.dll, for these Linux machines.
 * It is not the real relay client: it keeps the four functions that Wmsc.cs imports and relays
 * over UDP to the address in the environment variable LANRENOR_WMSC_RELAY ("host:port").
 * A datagram, both ways, is: id0, a zero byte, id1, a zero byte, then the data.
 * The ids, domains, port and flags that start receives are ignored.
 */
#include <netdb.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef void (*OnReceivedData)(const char *id0, const char *id1, void *buffer, int bufferSize);

static int relaySocket = -1;
static pthread_t receiveThread;
static volatile int isStopping = 0;
static volatile OnReceivedData onReceivedData = NULL;

/* Hands each well-formed datagram to the registered callback until stop closes the socket. */
static void *receiveLoop(void *unused)
{
    static char buffer[65536];
    (void)unused;

    while (!isStopping)
    {
        ssize_t size = recv(relaySocket, buffer, sizeof(buffer), 0);
        if (size <= 0)
        {
            continue;
        }

        char *id0 = buffer;
        char *end0 = memchr(id0, 0, (size_t)size);
        if (end0 == NULL)
        {
            continue;
        }
        char *id1 = end0 + 1;
        char *end1 = memchr(id1, 0, (size_t)(buffer + size - id1));
        if (end1 == NULL)
        {
            continue;
        }

        OnReceivedData callback = onReceivedData;
        if (callback != NULL)
        {
            callback(id0, id1, end1 + 1, (int)(buffer + size - (end1 + 1)));
        }
    }
    return NULL;
}

void start(const char *id0, const char *id1, const char *domains, unsigned short port,
    int isRouter, int connectToMain, const char *bindIps)
{
    const char *relay = getenv("LANRENOR_WMSC_RELAY");
    (void)id0; (void)id1; (void)domains; (void)port; (void)isRouter; (void)connectToMain; (void)bindIps;

    if (relay == NULL || relaySocket >= 0)
    {
        return;
    }

    char host[256];
    const char *colon = strrchr(relay, ':');
    if (colon == NULL || (size_t)(colon - relay) >= sizeof(host))
    {
        return;
    }
    memcpy(host, relay, (size_t)(colon - relay));
    host[colon - relay] = 0;

    struct addrinfo hints = { 0 }, *address = NULL;
    hints.ai_socktype = SOCK_DGRAM;
    if (getaddrinfo(host, colon + 1, &hints, &address) != 0)
    {
        return;
    }

    /* A connected UDP socket gets its local port at once and hears only the relay. */
    relaySocket = socket(address->ai_family, SOCK_DGRAM, 0);
    if (relaySocket >= 0 && connect(relaySocket, address->ai_addr, address->ai_addrlen) != 0)
    {
        close(relaySocket);
        relaySocket = -1;
    }
    freeaddrinfo(address);

    if (relaySocket >= 0)
    {
        isStopping = 0;
        pthread_create(&receiveThread, NULL, receiveLoop, NULL);
    }
}

void stop(void)
{
    if (relaySocket < 0)
    {
        return;
    }

    /* shutdown wakes the blocked recv so the thread sees the flag. */
    isStopping = 1;
    shutdown(relaySocket, SHUT_RDWR);
    pthread_join(receiveThread, NULL);
    close(relaySocket);
    relaySocket = -1;
}

void sendData(const char *id0, const char *id1, void *buffer, int bufferSize, int direct, int forEach)
{
    (void)direct; (void)forEach;

    if (relaySocket < 0 || bufferSize < 0)
    {
        return;
    }

    size_t length0 = strlen(id0) + 1, length1 = strlen(id1) + 1;
    size_t size = length0 + length1 + (size_t)bufferSize;
    char *datagram = malloc(size);
    if (datagram == NULL)
    {
        return;
    }

    memcpy(datagram, id0, length0);
    memcpy(datagram + length0, id1, length1);
    memcpy(datagram + length0 + length1, buffer, (size_t)bufferSize);
    send(relaySocket, datagram, size, 0);
    free(datagram);
}

void setOnReceivedData(OnReceivedData callback)
{
    onReceivedData = callback;
}
