/*
 * Stand-in for the native library authdCnx.dll that Nfc/AuthdCnx.cs and Nfc/NfcLibClient.cs
 * import. Built to libauthdCnx.so:
 *
 *    gcc -shared -fPIC -O2 -Wall -o libauthdCnx.so authdCnx.c -lz
 *
 * and found by Mono through <dllmap dll="authdCnx.dll" target="libauthdCnx.so"/> in the
 * library's .dll.config.
 *
 * It speaks plain TCP only (no TLS: thumbprints and the SSL flag are accepted and not used):
 *  - the authd handshake: server line "220 ...", client "SESSION <id>\r\n" and
 *    "PROXY <service>\r\n", server "200 ..."; for the user and password login the client sends
 *    "USER <usr>\r\n" (server "331 ...") and "PASS <pwd>\r\n" (server "230 ...");
 *  - raw reads and writes on the connection after the handshake;
 *  - zlib compression of grains (a zlib stream: header, deflate data, Adler-32);
 *  - the NfcLib session: file put and get with the NFC framing of Nfc/NfcMsg.cs (264-byte
 *    little-endian header, names as UTF-8 plus a zero byte, FILE_DATA with magic and length).
 *    Put: FILE_PUT, FILE_DATA..., PUTFILE_DONE, then the server's PUTFILE_DONE or ERROR.
 *    Get: FILE_GET, then the server's FILE_PUT (or ERROR), FILE_DATA..., PUTFILE_DONE.
 *    Close: SESSION_COMPLETE, then the server's SESSION_COMPLETE or the connection closing.
 *
 * Exports use the C calling convention; strings are ANSI (char *), BOOL is a 4-byte int.
 * Timeouts (AuthdCnx_SetTimeouts) are in milliseconds, 0 for none, and apply to connections
 * opened afterwards.
 */

#include <errno.h>
#include <netdb.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <unistd.h>
#include <zlib.h>

#define EXPORT __attribute__((visibility("default")))

#define NFC_HDR_SIZE 264
#define NFC_MAX_XFER_SIZE 262144
#define NFC_MAX_PAYLOAD_SIZE 261880
#define NFC_FILE_DATA_MAGIC 0xabcdefabU
#define NFC_MAX_NAME_SIZE 65536

enum {
   NFC_FILE_PUT = 1,
   NFC_FILE_GET = 2,
   NFC_SESSION_COMPLETE = 4,
   NFC_FILE_DATA = 7,
   NFC_ERROR = 20,
   NFC_PUTFILE_DONE = 27
};

typedef int (*NfcProgressCB)(void *cbData, int32_t percentDone);

typedef struct {
   int fd;
} AuthdCnx;

static int gReadTimeoutMs = 0;
static int gWriteTimeoutMs = 0;

/* ---- little-endian fields ---- */

static void PutU32(unsigned char *b, int off, uint32_t v)
{
   int i;
   for (i = 0; i < 4; i++) {
      b[off + i] = (unsigned char)(v >> (8 * i));
   }
}

static void PutU64(unsigned char *b, int off, uint64_t v)
{
   int i;
   for (i = 0; i < 8; i++) {
      b[off + i] = (unsigned char)(v >> (8 * i));
   }
}

static uint32_t GetU32(const unsigned char *b, int off)
{
   uint32_t v = 0;
   int i;
   for (i = 3; i >= 0; i--) {
      v = (v << 8) | b[off + i];
   }
   return v;
}

static uint64_t GetU64(const unsigned char *b, int off)
{
   uint64_t v = 0;
   int i;
   for (i = 7; i >= 0; i--) {
      v = (v << 8) | b[off + i];
   }
   return v;
}

/* ---- socket helpers ---- */

static int SendAll(int fd, const void *buf, size_t len)
{
   const char *p = buf;
   while (len > 0) {
      ssize_t n = send(fd, p, len, MSG_NOSIGNAL);
      if (n < 0) {
         if (errno == EINTR) {
            continue;
         }
         return -1;
      }
      p += n;
      len -= (size_t)n;
   }
   return 0;
}

/* Reads exactly len bytes; -1 on error or end of stream. */
static int RecvAll(int fd, void *buf, size_t len)
{
   char *p = buf;
   while (len > 0) {
      ssize_t n = recv(fd, p, len, 0);
      if (n < 0 && errno == EINTR) {
         continue;
      }
      if (n <= 0) {
         return -1;
      }
      p += n;
      len -= (size_t)n;
   }
   return 0;
}

static void SetTimeout(int fd, int opt, int ms)
{
   struct timeval tv;
   if (ms <= 0) {
      return;
   }
   tv.tv_sec = ms / 1000;
   tv.tv_usec = (ms % 1000) * 1000;
   setsockopt(fd, SOL_SOCKET, opt, &tv, sizeof tv);
}

static int ConnectTcp(const char *host, int port)
{
   struct addrinfo hints, *res, *ai;
   char portStr[16];
   int fd = -1;

   if (host == NULL || port <= 0 || port > 65535) {
      return -1;
   }
   memset(&hints, 0, sizeof hints);
   hints.ai_family = AF_UNSPEC;
   hints.ai_socktype = SOCK_STREAM;
   snprintf(portStr, sizeof portStr, "%d", port);
   if (getaddrinfo(host, portStr, &hints, &res) != 0) {
      return -1;
   }
   for (ai = res; ai != NULL; ai = ai->ai_next) {
      int one = 1;
      fd = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol);
      if (fd < 0) {
         continue;
      }
      SetTimeout(fd, SO_RCVTIMEO, gReadTimeoutMs);
      SetTimeout(fd, SO_SNDTIMEO, gWriteTimeoutMs);
      /* Requests are written in small pieces and each waits for a reply: no Nagle delay. */
      setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
      if (connect(fd, ai->ai_addr, ai->ai_addrlen) == 0) {
         break;
      }
      close(fd);
      fd = -1;
   }
   freeaddrinfo(res);
   return fd;
}

/* Reads one line, one byte at a time so nothing after it is consumed; drops '\r'. */
static int ReadLine(int fd, char *buf, size_t size)
{
   size_t len = 0;
   for (;;) {
      char c;
      if (RecvAll(fd, &c, 1) != 0) {
         return -1;
      }
      if (c == '\n') {
         break;
      }
      if (c == '\r') {
         continue;
      }
      if (len + 1 >= size) {
         return -1;
      }
      buf[len++] = c;
   }
   buf[len] = '\0';
   return (int)len;
}

/* Reads a reply line and checks that it starts with the 3-digit code. */
static int ExpectCode(int fd, int code)
{
   char line[1024];
   if (ReadLine(fd, line, sizeof line) < 3) {
      return -1;
   }
   if (line[0] < '0' || line[0] > '9' || line[1] < '0' || line[1] > '9' ||
       line[2] < '0' || line[2] > '9') {
      return -1;
   }
   return ((line[0] - '0') * 100 + (line[1] - '0') * 10 + (line[2] - '0')) == code ? 0 : -1;
}

/* Sends "<cmd> <arg>\r\n"; an argument holding a line break is refused. */
static int SendCommand(int fd, const char *cmd, const char *arg)
{
   size_t len;
   char *line;
   int rc;

   if (arg == NULL || strpbrk(arg, "\r\n") != NULL) {
      return -1;
   }
   len = strlen(cmd) + strlen(arg) + 4;
   line = malloc(len);
   if (line == NULL) {
      return -1;
   }
   snprintf(line, len, "%s %s\r\n", cmd, arg);
   rc = SendAll(fd, line, strlen(line));
   free(line);
   return rc;
}

static AuthdCnx *NewCnx(int fd)
{
   AuthdCnx *cnx = malloc(sizeof *cnx);
   if (cnx == NULL) {
      close(fd);
      return NULL;
   }
   cnx->fd = fd;
   return cnx;
}

static AuthdCnx *ConnectSession(const char *host, int port, const char *service,
                                const char *session)
{
   int fd = ConnectTcp(host, port);
   if (fd < 0) {
      return NULL;
   }
   if (ExpectCode(fd, 220) != 0 ||
       SendCommand(fd, "SESSION", session) != 0 ||
       SendCommand(fd, "PROXY", service) != 0 ||
       ExpectCode(fd, 200) != 0) {
      close(fd);
      return NULL;
   }
   return NewCnx(fd);
}

/* Ends a connection that can no longer be kept in step (cancel, bad message, I/O error). */
static void Abort(AuthdCnx *cnx)
{
   if (cnx->fd >= 0) {
      shutdown(cnx->fd, SHUT_RDWR);
      close(cnx->fd);
      cnx->fd = -1;
   }
}

/* ---- authd connection ---- */

EXPORT void AuthdCnx_Init(const char *dllPath)
{
   (void)dllPath;
}

EXPORT void *AuthdCnx_Connect(const char *hostname, int port, const char *service,
                              const char *session)
{
   return ConnectSession(hostname, port, service, session);
}

EXPORT void *AuthdCnx_ConnectThumbprint(const char *hostname, int port, const char *service,
                                        const char *session, const char *thumbprint)
{
   (void)thumbprint;
   return ConnectSession(hostname, port, service, session);
}

EXPORT void *AuthdCnx_ConnectUsrPwd(const char *hostname, int port, const char *usr,
                                    const char *pwd)
{
   int fd = ConnectTcp(hostname, port);
   if (fd < 0) {
      return NULL;
   }
   if (ExpectCode(fd, 220) != 0 ||
       SendCommand(fd, "USER", usr) != 0 ||
       ExpectCode(fd, 331) != 0 ||
       SendCommand(fd, "PASS", pwd) != 0 ||
       ExpectCode(fd, 230) != 0) {
      close(fd);
      return NULL;
   }
   return NewCnx(fd);
}

/* Returns the bytes read (0 at end of stream) or -1. */
EXPORT int AuthdCnx_Read(void *handle, unsigned char *buffer, int offset, int count)
{
   AuthdCnx *cnx = handle;
   ssize_t n;

   if (cnx == NULL || cnx->fd < 0 || buffer == NULL || offset < 0 || count < 0) {
      return -1;
   }
   do {
      n = recv(cnx->fd, buffer + offset, (size_t)count, 0);
   } while (n < 0 && errno == EINTR);
   return n < 0 ? -1 : (int)n;
}

/* Writes all count bytes; returns count or -1. */
EXPORT int AuthdCnx_Write(void *handle, const unsigned char *buffer, int offset, int count)
{
   AuthdCnx *cnx = handle;

   if (cnx == NULL || cnx->fd < 0 || buffer == NULL || offset < 0 || count < 0) {
      return -1;
   }
   return SendAll(cnx->fd, buffer + offset, (size_t)count) == 0 ? count : -1;
}

EXPORT void AuthdCnx_Close(void *handle)
{
   AuthdCnx *cnx = handle;
   if (cnx != NULL) {
      if (cnx->fd >= 0) {
         close(cnx->fd);
      }
      free(cnx);
   }
}

/* zlib-compresses src into dst: the compressed length, or -1 out of memory, -2 dst too small,
 * -3 any other error. */
EXPORT int AuthdCnx_Deflate(const unsigned char *src, int slen, unsigned char *dst, int dlen)
{
   uLongf outLen;
   int rc;

   if (src == NULL || dst == NULL || slen < 0 || dlen < 0) {
      return -3;
   }
   outLen = (uLongf)dlen;
   rc = compress2(dst, &outLen, src, (uLong)slen, Z_DEFAULT_COMPRESSION);
   switch (rc) {
   case Z_OK:
      return (int)outLen;
   case Z_MEM_ERROR:
      return -1;
   case Z_BUF_ERROR:
      return -2;
   default:
      return -3;
   }
}

EXPORT intptr_t AuthdCnx_SetTimeouts(int readTimeout, int writeTimeout)
{
   gReadTimeoutMs = readTimeout;
   gWriteTimeoutMs = writeTimeout;
   return 0;
}

/* ---- NfcLib session ---- */

EXPORT void AuthdCnx_NfcLibInit(void)
{
}

EXPORT void *AuthdCnx_OpenNfcLibSession(const char *hostname, int port, const char *session,
                                        const char *service, const char *thumbprint, int useSSL)
{
   (void)thumbprint;
   (void)useSSL;
   return ConnectSession(hostname, port, service, session);
}

static int SendHeader(AuthdCnx *cnx, unsigned char *hdr)
{
   return SendAll(cnx->fd, hdr, NFC_HDR_SIZE);
}

static int SendName(AuthdCnx *cnx, const char *name)
{
   return SendAll(cnx->fd, name, strlen(name) + 1);
}

static int RecvHeader(AuthdCnx *cnx, unsigned char *hdr)
{
   return RecvAll(cnx->fd, hdr, NFC_HDR_SIZE);
}

/* Reads and drops a string of len bytes (its zero byte included). */
static int SkipString(AuthdCnx *cnx, uint32_t len)
{
   char *buf;
   int rc;

   if (len == 0) {
      return 0;
   }
   if (len > NFC_MAX_NAME_SIZE || (buf = malloc(len)) == NULL) {
      return -1;
   }
   rc = RecvAll(cnx->fd, buf, len);
   free(buf);
   return rc;
}

/* Reads the text of an ERROR message so the session stays in step. */
static int SkipError(AuthdCnx *cnx, const unsigned char *hdr)
{
   return SkipString(cnx, GetU32(hdr, 12));
}

static int Progress(NfcProgressCB cb, void *cbData, uint64_t done, uint64_t total)
{
   int pct = total == 0 ? 100 : (int)(done * 100 / total);
   return cb == NULL || cb(cbData, pct);
}

EXPORT int AuthdCnx_PutFile(void *handle, const char *srcPath, const char *dstPath,
                            unsigned int flags, NfcProgressCB progressCB, void *progressCbData)
{
   AuthdCnx *cnx = handle;
   unsigned char hdr[NFC_HDR_SIZE];
   unsigned char *buf;
   struct stat st;
   uint64_t done = 0;
   FILE *f;
   int ok = 0;

   if (cnx == NULL || cnx->fd < 0 || srcPath == NULL || dstPath == NULL) {
      return 0;
   }
   f = fopen(srcPath, "rb");
   if (f == NULL) {
      return 0;
   }
   buf = malloc(8 + NFC_MAX_PAYLOAD_SIZE);
   if (buf == NULL || fstat(fileno(f), &st) != 0) {
      goto out;
   }

   memset(hdr, 0, sizeof hdr);
   PutU32(hdr, 0, NFC_FILE_PUT);
   PutU32(hdr, 4, 0);                          /* file type RAW */
   PutU32(hdr, 8, flags);                      /* conversion flags */
   PutU32(hdr, 12, (uint32_t)(strlen(dstPath) + 1));
   PutU64(hdr, 16, (uint64_t)st.st_size);      /* file length */
   PutU64(hdr, 24, (uint64_t)st.st_size);      /* space required */
   if (SendHeader(cnx, hdr) != 0 || SendName(cnx, dstPath) != 0) {
      Abort(cnx);
      goto out;
   }

   for (;;) {
      size_t n = fread(buf + 8, 1, NFC_MAX_PAYLOAD_SIZE, f);
      if (n == 0) {
         if (ferror(f)) {
            Abort(cnx);
            goto out;
         }
         break;
      }
      memset(hdr, 0, sizeof hdr);
      PutU32(hdr, 0, NFC_FILE_DATA);
      PutU32(buf, 0, NFC_FILE_DATA_MAGIC);
      PutU32(buf, 4, (uint32_t)n);
      if (SendHeader(cnx, hdr) != 0 || SendAll(cnx->fd, buf, 8 + n) != 0) {
         Abort(cnx);
         goto out;
      }
      done += n;
      if (!Progress(progressCB, progressCbData, done, (uint64_t)st.st_size)) {
         /* Cancelled: closing the connection tells the server to drop the partial file. */
         Abort(cnx);
         goto out;
      }
   }

   memset(hdr, 0, sizeof hdr);
   PutU32(hdr, 0, NFC_PUTFILE_DONE);
   if (SendHeader(cnx, hdr) != 0 || RecvHeader(cnx, hdr) != 0) {
      Abort(cnx);
      goto out;
   }
   switch (GetU32(hdr, 0)) {
   case NFC_PUTFILE_DONE:
      ok = 1;
      break;
   case NFC_ERROR:
      if (SkipError(cnx, hdr) != 0) {
         Abort(cnx);
      }
      break;
   default:
      Abort(cnx);
      break;
   }

out:
   free(buf);
   fclose(f);
   return ok;
}

EXPORT int AuthdCnx_GetFile(void *handle, const char *srcPath, const char *dstPath,
                            unsigned int flags, NfcProgressCB progressCB, void *progressCbData)
{
   AuthdCnx *cnx = handle;
   unsigned char hdr[NFC_HDR_SIZE];
   unsigned char dataHdr[8];
   unsigned char *buf = NULL;
   uint64_t total, done = 0;
   FILE *f = NULL;
   int created = 0;
   int ok = 0;

   if (cnx == NULL || cnx->fd < 0 || srcPath == NULL || dstPath == NULL) {
      return 0;
   }

   memset(hdr, 0, sizeof hdr);
   PutU32(hdr, 0, NFC_FILE_GET);
   PutU32(hdr, 4, 0);                          /* file type RAW */
   PutU32(hdr, 8, (uint32_t)(strlen(srcPath) + 1));
   PutU32(hdr, 12, flags);                     /* conversion flags */
   if (SendHeader(cnx, hdr) != 0 || SendName(cnx, srcPath) != 0 || RecvHeader(cnx, hdr) != 0) {
      Abort(cnx);
      return 0;
   }
   if (GetU32(hdr, 0) == NFC_ERROR) {
      if (SkipError(cnx, hdr) != 0) {
         Abort(cnx);
      }
      return 0;
   }
   if (GetU32(hdr, 0) != NFC_FILE_PUT || SkipString(cnx, GetU32(hdr, 12)) != 0) {
      Abort(cnx);
      return 0;
   }
   total = GetU64(hdr, 16);

   buf = malloc(NFC_MAX_XFER_SIZE);
   f = fopen(dstPath, "wb");
   created = f != NULL;
   if (buf == NULL || f == NULL) {
      /* The data already on its way cannot be refused in step: end the connection. */
      Abort(cnx);
      goto out;
   }

   for (;;) {
      uint32_t len;
      if (RecvHeader(cnx, hdr) != 0) {
         Abort(cnx);
         goto out;
      }
      if (GetU32(hdr, 0) == NFC_PUTFILE_DONE) {
         break;
      }
      if (GetU32(hdr, 0) == NFC_ERROR) {
         if (SkipError(cnx, hdr) != 0) {
            Abort(cnx);
         }
         goto out;
      }
      if (GetU32(hdr, 0) != NFC_FILE_DATA || RecvAll(cnx->fd, dataHdr, 8) != 0 ||
          GetU32(dataHdr, 0) != NFC_FILE_DATA_MAGIC ||
          (len = GetU32(dataHdr, 4)) > NFC_MAX_XFER_SIZE ||
          RecvAll(cnx->fd, buf, len) != 0) {
         Abort(cnx);
         goto out;
      }
      if (fwrite(buf, 1, len, f) != len) {
         Abort(cnx);
         goto out;
      }
      done += len;
      if (!Progress(progressCB, progressCbData, done, total)) {
         Abort(cnx);
         goto out;
      }
   }
   ok = fclose(f) == 0;
   f = NULL;

out:
   if (f != NULL) {
      fclose(f);
   }
   if (!ok && created) {
      /* Leave no partial file behind. */
      unlink(dstPath);
   }
   free(buf);
   return ok;
}

EXPORT void AuthdCnx_CloseNfcLibSession(void *handle)
{
   AuthdCnx *cnx = handle;
   unsigned char hdr[NFC_HDR_SIZE];

   if (cnx == NULL) {
      return;
   }
   if (cnx->fd >= 0) {
      memset(hdr, 0, sizeof hdr);
      PutU32(hdr, 0, NFC_SESSION_COMPLETE);
      if (SendHeader(cnx, hdr) == 0) {
         /* The server answers SESSION_COMPLETE or simply closes. */
         RecvHeader(cnx, hdr);
      }
   }
   AuthdCnx_Close(cnx);
}
