/* Stand-in for the WinDivert packet driver (WinDivert.dll), for running GreWorker on Linux without the driver.
   Packets come in from the text file named by WINDIVERT_IN, one IPv4 packet a line in hex; lines appended later
   are read too. Each handle reads that file from its start and takes the packets its filter matches.
   Packets sent leave as hex lines appended to the file named by WINDIVERT_OUT.
   Build: gcc -shared -fPIC -pthread -o stubs/libWinDivert.dll.so stubs/WinDivert.c */
#include <arpa/inet.h>
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { FILE *in; int layer, proto; int has_src, has_dst; unsigned char src[4], dst[4]; volatile int closed; } Handle;
static pthread_mutex_t out_lock = PTHREAD_MUTEX_INITIALIZER;

static int term(Handle *h, const char *t)
{
  char a[64];
  if (!strcmp(t, "inbound") || !strcmp(t, "!loopback") || !strcmp(t, "!impostor")) return 1;
  if (sscanf(t, "ip.Protocol == %d", &h->proto) == 1) return 1;
  if (sscanf(t, "ip.SrcAddr == %63s", a) == 1) return h->has_src = inet_pton(AF_INET, a, h->src) == 1;
  if (sscanf(t, "ip.DstAddr == %63s", a) == 1) return h->has_dst = inet_pton(AF_INET, a, h->dst) == 1;
  return 0;
}

void *WinDivertOpen(const char *filter, int layer, short priority, unsigned long long flags)
{
  Handle *h = calloc(1, sizeof *h); char *f = strdup(filter), *t = f, *next; int ok = 1;
  const char *path = getenv("WINDIVERT_IN");
  h->layer = layer; h->proto = -1;
  for (; ok && t; t = next) { next = strstr(t, " and "); if (next) { *next = 0; next += 5; } ok = term(h, t); }
  free(f);
  if (!ok) errno = EINVAL;
  else if (!path) errno = ENOENT;
  else if ((h->in = fopen(path, "r"))) return h;
  free(h);
  return (void *)-1;
}

static int hex(int c) { return c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1; }

int WinDivertRecv(Handle *h, unsigned char *packet, unsigned int length, unsigned int *received, unsigned char *address)
{
  char *line = NULL; size_t cap = 0; ssize_t n;
  while (!h->closed)
  {
    long start = ftell(h->in);
    if ((n = getline(&line, &cap, h->in)) <= 0 || line[n - 1] != '\n') { fseek(h->in, start, SEEK_SET); usleep(10000); continue; }
    unsigned int len = 0;
    for (char *c = line; hex(c[0]) >= 0 && hex(c[1]) >= 0 && len < length; c += 2) packet[len++] = hex(c[0]) << 4 | hex(c[1]);
    if (len < 20 || packet[0] >> 4 != 4 || (h->proto >= 0 && packet[9] != h->proto) || (h->has_src && memcmp(packet + 12, h->src, 4)) || (h->has_dst && memcmp(packet + 16, h->dst, 4))) continue;
    *received = len;
    memset(address, 0, 80); address[8] = h->layer;
    free(line);
    return 1;
  }
  free(line);
  errno = EBADF;
  return 0;
}

int WinDivertSend(Handle *h, const unsigned char *packet, unsigned int length, unsigned int *sent, const unsigned char *address)
{
  const char *path = getenv("WINDIVERT_OUT"); FILE *out;
  if (!path) { errno = ENOENT; return 0; }
  pthread_mutex_lock(&out_lock);
  if ((out = fopen(path, "a")))
  {
    for (unsigned int i = 0; i < length; i++) fprintf(out, "%02x", packet[i]);
    fputc('\n', out); fclose(out);
  }
  pthread_mutex_unlock(&out_lock);
  if (!out) return 0;
  *sent = length;
  return 1;
}

int WinDivertClose(Handle *h) { h->closed = 1; return 1; }
