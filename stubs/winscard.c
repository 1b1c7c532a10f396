/* Stand-in for the Windows PC/SC service (WinScard.dll): the functions and PCI structures that
   WinSCardNative imports, with the Windows argument types (pointer-sized SCARDCONTEXT and
   SCARDHANDLE, 32-bit counts and results).
   Each regular file of the folder $SCARD_STUB_DIR, read at every call, is a reader named as the
   file (ASCII names). It holds the ATR of its card in hex, empty for an empty reader, and may name
   the Cyvira antenna the card lies on (FRONT or BACK). The card answers a command with its data
   field (the bytes after CLA INS P1 P2 Lc) followed by 90 00. */
#include <dirent.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include "stub.h"

#define SCARD_S_SUCCESS               0
#define SCARD_E_CANCELLED             ((int32_t)0x80100002)
#define SCARD_E_INVALID_HANDLE        ((int32_t)0x80100003)
#define SCARD_E_INVALID_PARAMETER     ((int32_t)0x80100004)
#define SCARD_E_NO_MEMORY             ((int32_t)0x80100006)
#define SCARD_E_INSUFFICIENT_BUFFER   ((int32_t)0x80100008)
#define SCARD_E_UNKNOWN_READER        ((int32_t)0x80100009)
#define SCARD_E_TIMEOUT               ((int32_t)0x8010000A)
#define SCARD_E_SHARING_VIOLATION     ((int32_t)0x8010000B)
#define SCARD_E_NO_SMARTCARD          ((int32_t)0x8010000C)
#define SCARD_E_PROTO_MISMATCH        ((int32_t)0x8010000F)
#define SCARD_E_INVALID_VALUE         ((int32_t)0x80100011)
#define SCARD_E_NOT_TRANSACTED        ((int32_t)0x80100016)
#define SCARD_E_NO_READERS_AVAILABLE  ((int32_t)0x8010002E)
#define SCARD_W_REMOVED_CARD          ((int32_t)0x80100069)

#define SCARD_SHARE_EXCLUSIVE 1
#define SCARD_SHARE_DIRECT    3
#define SCARD_PROTOCOL_T0     1
#define SCARD_PROTOCOL_T1     2
#define SCARD_PROTOCOL_RAW    0x10000
#define SCARD_ABSENT          1
#define SCARD_SPECIFIC        6
#define SCARD_STATE_IGNORE    0x0001
#define SCARD_STATE_CHANGED   0x0002
#define SCARD_STATE_UNKNOWN   0x0004
#define SCARD_STATE_EMPTY     0x0010
#define SCARD_STATE_PRESENT   0x0020
#define SCARD_AUTOALLOCATE    0xFFFFFFFFu
#define INFINITE              0xFFFFFFFFu

#define MAX_ATR     33
#define MAX_NAME    256
#define MAX_HANDLES 64

typedef uintptr_t SCARDCONTEXT;
typedef uintptr_t SCARDHANDLE;

typedef struct
{
    uint32_t dwProtocol;
    uint32_t cbPciLength;
} SCARD_IO_REQUEST;

/* As SCARD_READERSTATE is marshalled here: szReader in UTF-16, 64 bytes in all. */
typedef struct
{
    const uint16_t *szReader;
    void *pvUserData;
    uint32_t dwCurrentState;
    uint32_t dwEventState;
    uint32_t cbAtr;
    unsigned char rgbAtr[36];
} SCARD_READERSTATE;

const SCARD_IO_REQUEST g_rgSCardT0Pci = { SCARD_PROTOCOL_T0, sizeof(SCARD_IO_REQUEST) };
const SCARD_IO_REQUEST g_rgSCardT1Pci = { SCARD_PROTOCOL_T1, sizeof(SCARD_IO_REQUEST) };
const SCARD_IO_REQUEST g_rgSCardRawPci = { SCARD_PROTOCOL_RAW, sizeof(SCARD_IO_REQUEST) };

pthread_mutex_t stub_lock = PTHREAD_MUTEX_INITIALIZER;

/* A handle of zero is a free slot; handles are never given twice. They use the upper half of
   the pointer's width, as the service's may, so a handle cut to 32 bits is not found. */
static SCARDHANDLE m_nextHandle = (SCARDHANDLE)0x100 << (sizeof(SCARDHANDLE) * 4);
static struct { SCARDCONTEXT handle; int cancelled; } m_contexts[MAX_HANDLES];
static struct card
{
    SCARDHANDLE handle;
    SCARDCONTEXT context;
    uint32_t share, protocol;
    int transaction;
    char reader[MAX_NAME];
} m_cards[MAX_HANDLES];

FILE *stub_open(const char *name)
{
    char path[1024];
    struct stat st;
    const char *dir = getenv("SCARD_STUB_DIR");

    if (dir == NULL || snprintf(path, sizeof path, "%s/%s", dir, name) >= (int)sizeof path
        || stat(path, &st) != 0 || !S_ISREG(st.st_mode))
        return NULL;
    return fopen(path, "r");
}

/* -1 when reader NAME is not there, else the length of the ATR of a card that PC/SC reaches
   (0: none). */
static int read_reader(const char *name, unsigned char *atr)
{
    char word[128];
    unsigned int b;
    int len = 0, antenna = ANTENNA_ANY;
    FILE *f;

    if (name == NULL || name[0] == '.' || strchr(name, '/') != NULL || (f = stub_open(name)) == NULL)
        return -1;
    while (fscanf(f, "%127s", word) == 1)
    {
        if (strcmp(word, "FRONT") == 0)
            antenna = ANTENNA_FRONT;
        else if (strcmp(word, "BACK") == 0)
            antenna = ANTENNA_BACK;
        else
            for (char *p = word; p[0] != '\0' && p[1] != '\0' && len < MAX_ATR; p += 2)
                if (sscanf(p, "%2x", &b) == 1)
                    atr[len++] = (unsigned char)b;
    }
    fclose(f);
    return cyvira_reaches(antenna) ? len : 0;
}

static int find_context(SCARDCONTEXT hContext)
{
    for (int i = 0; hContext != 0 && i < MAX_HANDLES; i++)
        if (m_contexts[i].handle == hContext)
            return i;
    return -1;
}

static struct card *find_card(SCARDHANDLE hCard)
{
    for (int i = 0; hCard != 0 && i < MAX_HANDLES; i++)
        if (m_cards[i].handle == hCard)
            return &m_cards[i];
    return NULL;
}

/* Whether a connection in SHARE mode to READER clashes with another handle than EXCEPT. */
static int sharing_violation(const char *reader, uint32_t share, SCARDHANDLE except)
{
    for (int i = 0; i < MAX_HANDLES; i++)
        if (m_cards[i].handle != 0 && m_cards[i].handle != except && strcmp(m_cards[i].reader, reader) == 0
            && (share == SCARD_SHARE_EXCLUSIVE || m_cards[i].share == SCARD_SHARE_EXCLUSIVE))
            return 1;
    return 0;
}

/* Whether another handle holds a transaction on the card of CARD. */
static int held_by_other(const struct card *card)
{
    for (int i = 0; i < MAX_HANDLES; i++)
        if (m_cards[i].handle != 0 && &m_cards[i] != card && m_cards[i].transaction
            && strcmp(m_cards[i].reader, card->reader) == 0)
            return 1;
    return 0;
}

static uint32_t choose_protocol(uint32_t preferred)
{
    if (preferred & SCARD_PROTOCOL_T0)
        return SCARD_PROTOCOL_T0;
    if (preferred & SCARD_PROTOCOL_T1)
        return SCARD_PROTOCOL_T1;
    return preferred & SCARD_PROTOCOL_RAW;
}

/* Checks the share mode, the card and the handles other than EXCEPT for a connection to READER,
   and gives the active protocol. */
static int32_t check_connect(const char *reader, uint32_t share, uint32_t preferred, SCARDHANDLE except,
                             uint32_t *protocol)
{
    unsigned char atr[MAX_ATR];
    int len;

    if (share < SCARD_SHARE_EXCLUSIVE || share > SCARD_SHARE_DIRECT)
        return SCARD_E_INVALID_VALUE;
    if ((len = read_reader(reader, atr)) < 0)
        return SCARD_E_UNKNOWN_READER;
    if (len == 0 && share != SCARD_SHARE_DIRECT)
        return SCARD_E_NO_SMARTCARD;
    if (sharing_violation(reader, share, except))
        return SCARD_E_SHARING_VIOLATION;
    *protocol = choose_protocol(preferred);
    if (*protocol == 0 && share != SCARD_SHARE_DIRECT)
        return SCARD_E_PROTO_MISMATCH;
    return SCARD_S_SUCCESS;
}

int32_t SCardEstablishContext(uint32_t dwScope, void *pvReserved1, void *pvReserved2, SCARDCONTEXT *phContext)
{
    int32_t rc = SCARD_E_NO_MEMORY;

    if (dwScope > 2)
        return SCARD_E_INVALID_VALUE;
    if (phContext == NULL)
        return SCARD_E_INVALID_PARAMETER;
    pthread_mutex_lock(&stub_lock);
    for (int i = 0; i < MAX_HANDLES; i++)
        if (m_contexts[i].handle == 0)
        {
            m_contexts[i].handle = *phContext = m_nextHandle++;
            m_contexts[i].cancelled = 0;
            rc = SCARD_S_SUCCESS;
            break;
        }
    pthread_mutex_unlock(&stub_lock);
    return rc;
}

/* Releasing a context also closes the card handles made in it. */
int32_t SCardReleaseContext(SCARDCONTEXT hContext)
{
    int i;

    pthread_mutex_lock(&stub_lock);
    if ((i = find_context(hContext)) >= 0)
    {
        m_contexts[i].handle = 0;
        for (int c = 0; c < MAX_HANDLES; c++)
            if (m_cards[c].context == hContext)
                m_cards[c].handle = 0;
    }
    pthread_mutex_unlock(&stub_lock);
    return i < 0 ? SCARD_E_INVALID_HANDLE : SCARD_S_SUCCESS;
}

int32_t SCardCancel(SCARDCONTEXT hContext)
{
    int i;

    pthread_mutex_lock(&stub_lock);
    if ((i = find_context(hContext)) >= 0)
        m_contexts[i].cancelled = 1;
    pthread_mutex_unlock(&stub_lock);
    return i < 0 ? SCARD_E_INVALID_HANDLE : SCARD_S_SUCCESS;
}

int32_t SCardFreeMemory(SCARDCONTEXT hContext, void *pvMem)
{
    free(pvMem);
    return SCARD_S_SUCCESS;
}

/* Writes the readers as an 8-bit multi-string; a null buffer asks only for its length. */
int32_t SCardListReaders(SCARDCONTEXT hContext, const char *mszGroups, char *mszReaders, uint32_t *pcchReaders)
{
    char list[4096];
    uint32_t len = 0;
    size_t n;
    struct dirent *entry;
    DIR *dir;
    FILE *f;
    const char *folder = getenv("SCARD_STUB_DIR");
    int32_t rc = SCARD_S_SUCCESS;

    if (pcchReaders == NULL)
        return SCARD_E_INVALID_PARAMETER;
    pthread_mutex_lock(&stub_lock);
    if (find_context(hContext) < 0)
        rc = SCARD_E_INVALID_HANDLE;
    else if (folder != NULL && (dir = opendir(folder)) != NULL)
    {
        while ((entry = readdir(dir)) != NULL)
            if (entry->d_name[0] != '.' && (n = strlen(entry->d_name)) < MAX_NAME && len + n + 2 <= sizeof list
                && (f = stub_open(entry->d_name)) != NULL)
            {
                fclose(f);
                memcpy(list + len, entry->d_name, n + 1);
                len += n + 1;
            }
        closedir(dir);
    }
    pthread_mutex_unlock(&stub_lock);
    if (rc != SCARD_S_SUCCESS)
        return rc;
    if (len == 0)
        return SCARD_E_NO_READERS_AVAILABLE;
    list[len++] = '\0';
    if (mszReaders != NULL && *pcchReaders < len)
        rc = SCARD_E_INSUFFICIENT_BUFFER;
    else if (mszReaders != NULL)
        memcpy(mszReaders, list, len);
    *pcchReaders = len;
    return rc;
}

int32_t SCardConnect(SCARDCONTEXT hContext, const char *szReader, uint32_t dwShareMode, uint32_t dwPreferredProtocols,
                     SCARDHANDLE *phCard, uint32_t *pdwActiveProtocol)
{
    uint32_t protocol = 0;
    int32_t rc;

    if (szReader == NULL || phCard == NULL || pdwActiveProtocol == NULL)
        return SCARD_E_INVALID_PARAMETER;
    pthread_mutex_lock(&stub_lock);
    if (find_context(hContext) < 0)
        rc = SCARD_E_INVALID_HANDLE;
    else if ((rc = check_connect(szReader, dwShareMode, dwPreferredProtocols, 0, &protocol)) == SCARD_S_SUCCESS)
    {
        struct card *card = NULL;

        rc = SCARD_E_NO_MEMORY;
        for (int i = 0; i < MAX_HANDLES && card == NULL; i++)
            if (m_cards[i].handle == 0)
                card = &m_cards[i];
        if (card != NULL)
        {
            card->handle = *phCard = m_nextHandle++;
            card->context = hContext;
            card->share = dwShareMode;
            card->protocol = *pdwActiveProtocol = protocol;
            card->transaction = 0;
            strncpy(card->reader, szReader, MAX_NAME - 1);
            rc = SCARD_S_SUCCESS;
        }
    }
    pthread_mutex_unlock(&stub_lock);
    return rc;
}

int32_t SCardReconnect(SCARDHANDLE hCard, uint32_t dwShareMode, uint32_t dwPreferredProtocols,
                       uint32_t dwInitialization, uint32_t *pdwActiveProtocol)
{
    struct card *card;
    uint32_t protocol = 0;
    int32_t rc;

    if (pdwActiveProtocol == NULL)
        return SCARD_E_INVALID_PARAMETER;
    if (dwInitialization > 3)
        return SCARD_E_INVALID_VALUE;
    pthread_mutex_lock(&stub_lock);
    if ((card = find_card(hCard)) == NULL)
        rc = SCARD_E_INVALID_HANDLE;
    else if ((rc = check_connect(card->reader, dwShareMode, dwPreferredProtocols, hCard, &protocol)) == SCARD_S_SUCCESS)
    {
        card->share = dwShareMode;
        card->protocol = *pdwActiveProtocol = protocol;
    }
    pthread_mutex_unlock(&stub_lock);
    return rc;
}

int32_t SCardDisconnect(SCARDHANDLE hCard, uint32_t dwDisposition)
{
    struct card *card;

    if (dwDisposition > 3)
        return SCARD_E_INVALID_VALUE;
    pthread_mutex_lock(&stub_lock);
    if ((card = find_card(hCard)) != NULL)
        card->handle = 0;
    pthread_mutex_unlock(&stub_lock);
    return card == NULL ? SCARD_E_INVALID_HANDLE : SCARD_S_SUCCESS;
}

/* Gives the reader name as a UTF-16 multi-string, allocated here when *pcchReaderLen is
   SCARD_AUTOALLOCATE (SCardFreeMemory frees it), and the state, protocol and ATR of the card. */
int32_t SCardStatus(SCARDHANDLE hCard, void *mszReaderNames, uint32_t *pcchReaderLen, uint32_t *pdwState,
                    uint32_t *pdwProtocol, unsigned char *pbAtr, uint32_t *pcbAtrLen)
{
    unsigned char atr[MAX_ATR];
    struct card *card;
    uint16_t *names;
    uint32_t len;
    int atrLen;
    int32_t rc = SCARD_S_SUCCESS;

    if (mszReaderNames == NULL || pcchReaderLen == NULL || pdwState == NULL || pdwProtocol == NULL || pcbAtrLen == NULL)
        return SCARD_E_INVALID_PARAMETER;
    pthread_mutex_lock(&stub_lock);
    if ((card = find_card(hCard)) == NULL)
        rc = SCARD_E_INVALID_HANDLE;
    else if ((atrLen = read_reader(card->reader, atr)) <= 0 && card->share != SCARD_SHARE_DIRECT)
        rc = SCARD_W_REMOVED_CARD;
    else
    {
        len = (uint32_t)strlen(card->reader) + 2;
        if (*pcchReaderLen == SCARD_AUTOALLOCATE)
        {
            names = malloc(len * sizeof(uint16_t));
            *(uint16_t **)mszReaderNames = names;
        }
        else
        {
            names = *pcchReaderLen < len ? NULL : mszReaderNames;
            rc = names == NULL ? SCARD_E_INSUFFICIENT_BUFFER : rc;
        }
        for (uint32_t i = 0; names != NULL && i < len; i++)
            names[i] = i < len - 2 ? (unsigned char)card->reader[i] : 0;
        *pcchReaderLen = len;
        *pdwState = atrLen > 0 ? SCARD_SPECIFIC : SCARD_ABSENT;
        *pdwProtocol = card->protocol;
        *pcbAtrLen = atrLen > 0 ? (uint32_t)atrLen : 0;
        if (pbAtr != NULL)
            memcpy(pbAtr, atr, *pcbAtrLen);
    }
    pthread_mutex_unlock(&stub_lock);
    return rc;
}

/* The PCI given must be that of the connection's protocol. */
int32_t SCardTransmit(SCARDHANDLE hCard, const SCARD_IO_REQUEST *pioSendPci, const unsigned char *pbSendBuffer,
                      uint32_t cbSendLength, SCARD_IO_REQUEST *pioRecvPci, unsigned char *pbRecvBuffer,
                      uint32_t *pcbRecvLength)
{
    unsigned char atr[MAX_ATR];
    struct card *card;
    uint32_t data = cbSendLength > 5 ? cbSendLength - 5 : 0;
    int32_t rc = SCARD_S_SUCCESS;

    if (pioSendPci == NULL || pbSendBuffer == NULL || pbRecvBuffer == NULL || pcbRecvLength == NULL)
        return SCARD_E_INVALID_PARAMETER;
    pthread_mutex_lock(&stub_lock);
    if ((card = find_card(hCard)) == NULL)
        rc = SCARD_E_INVALID_HANDLE;
    else if (pioSendPci->dwProtocol != card->protocol)
        rc = SCARD_E_PROTO_MISMATCH;
    else if (read_reader(card->reader, atr) <= 0)
        rc = SCARD_W_REMOVED_CARD;
    else if (held_by_other(card))
        rc = SCARD_E_SHARING_VIOLATION;
    else if (cbSendLength < 4)
        rc = SCARD_E_INVALID_VALUE;
    else if (*pcbRecvLength < data + 2)
        rc = SCARD_E_INSUFFICIENT_BUFFER;
    else
    {
        memcpy(pbRecvBuffer, pbSendBuffer + 5, data);
        pbRecvBuffer[data] = 0x90;
        pbRecvBuffer[data + 1] = 0x00;
        *pcbRecvLength = data + 2;
    }
    pthread_mutex_unlock(&stub_lock);
    return rc;
}

/* The reader echoes the input; a null output buffer takes nothing back. */
int32_t SCardControl(SCARDHANDLE hCard, uint32_t dwControlCode, const void *lpInBuffer, uint32_t nInBufferSize,
                     void *lpOutBuffer, uint32_t nOutBufferSize, uint32_t *lpBytesReturned)
{
    uint32_t len = lpOutBuffer == NULL ? 0 : nInBufferSize;
    int32_t rc = SCARD_S_SUCCESS;

    if (lpBytesReturned == NULL || (nInBufferSize > 0 && lpInBuffer == NULL))
        return SCARD_E_INVALID_PARAMETER;
    pthread_mutex_lock(&stub_lock);
    if (find_card(hCard) == NULL)
        rc = SCARD_E_INVALID_HANDLE;
    else if (len > nOutBufferSize)
        rc = SCARD_E_INSUFFICIENT_BUFFER;
    else
    {
        memcpy(lpOutBuffer, lpInBuffer, len);
        *lpBytesReturned = len;
    }
    pthread_mutex_unlock(&stub_lock);
    return rc;
}

int32_t SCardBeginTransaction(SCARDHANDLE hCard)
{
    struct card *card;
    int32_t rc = SCARD_S_SUCCESS;

    pthread_mutex_lock(&stub_lock);
    if ((card = find_card(hCard)) == NULL)
        rc = SCARD_E_INVALID_HANDLE;
    else if (held_by_other(card))
        rc = SCARD_E_SHARING_VIOLATION;
    else
        card->transaction = 1;
    pthread_mutex_unlock(&stub_lock);
    return rc;
}

int32_t SCardEndTransaction(SCARDHANDLE hCard, uint32_t dwDisposition)
{
    struct card *card;
    int32_t rc = SCARD_S_SUCCESS;

    if (dwDisposition > 3)
        return SCARD_E_INVALID_VALUE;
    pthread_mutex_lock(&stub_lock);
    if ((card = find_card(hCard)) == NULL)
        rc = SCARD_E_INVALID_HANDLE;
    else if (!card->transaction)
        rc = SCARD_E_NOT_TRANSACTED;
    else
        card->transaction = 0;
    pthread_mutex_unlock(&stub_lock);
    return rc;
}

/* Fills each reader's event state and returns at once when one differs from its current state;
   else looks again every 20 ms until the timeout or an SCardCancel on the context. */
int32_t SCardGetStatusChange(SCARDCONTEXT hContext, uint32_t dwTimeout, SCARD_READERSTATE *rgReaderStates, uint32_t cReaders)
{
    char name[MAX_NAME];
    unsigned char atr[MAX_ATR];
    int i, len, changed;
    uint32_t waited = 0, state;

    if (cReaders > 0 && rgReaderStates == NULL)
        return SCARD_E_INVALID_PARAMETER;
    pthread_mutex_lock(&stub_lock);
    if ((i = find_context(hContext)) >= 0)
        m_contexts[i].cancelled = 0;
    pthread_mutex_unlock(&stub_lock);
    for (;; waited += 20)
    {
        pthread_mutex_lock(&stub_lock);
        if ((i = find_context(hContext)) < 0 || m_contexts[i].cancelled)
        {
            pthread_mutex_unlock(&stub_lock);
            return i < 0 ? SCARD_E_INVALID_HANDLE : SCARD_E_CANCELLED;
        }
        changed = 0;
        for (uint32_t r = 0; r < cReaders; r++)
        {
            SCARD_READERSTATE *rs = &rgReaderStates[r];

            if (rs->dwCurrentState & SCARD_STATE_IGNORE)
                continue;
            for (len = 0; rs->szReader != NULL && rs->szReader[len] != 0 && len < MAX_NAME - 1; len++)
                name[len] = (char)rs->szReader[len];
            name[len] = '\0';
            len = read_reader(name, atr);
            state = len < 0 ? SCARD_STATE_UNKNOWN : len == 0 ? SCARD_STATE_EMPTY : SCARD_STATE_PRESENT;
            if (state != (rs->dwCurrentState & ~SCARD_STATE_CHANGED))
            {
                state |= SCARD_STATE_CHANGED;
                changed = 1;
            }
            rs->dwEventState = state;
            rs->cbAtr = len > 0 ? (uint32_t)len : 0;
            memcpy(rs->rgbAtr, atr, rs->cbAtr);
        }
        pthread_mutex_unlock(&stub_lock);
        if (changed)
            return SCARD_S_SUCCESS;
        if (dwTimeout != INFINITE && waited >= dwTimeout)
            return SCARD_E_TIMEOUT;
        usleep(20000);
    }
}
