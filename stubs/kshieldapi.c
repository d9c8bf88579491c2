/* Stand-in for the station's KeyShield SSO native client API (a sign-in service, not rebuilt):
 * the seven exports that KeyShieldClient calls. The user's authentication certificate is the DER
 * file that the environment variable KSHIELD_CERT names; without it the user is unauthenticated. */
#include <stdio.h>
#include <stdlib.h>

#define KSHIELD_STATUS_DISCONNECTED 0
#define KSHIELD_STATUS_AUTHENTICATED 3
#define KSHIELD_OK 0
#define KSHIELD_UNAUTHENTICATED 1001
#define KSHIELD_LOG_INFO 1

typedef void (*StatusCallback)(int status);
typedef void (*LoggingCallback)(int logLevel, const char *message);

static StatusCallback statusCallback;
static LoggingCallback loggingCallback;
static int lastStatus = KSHIELD_STATUS_DISCONNECTED;

static FILE *OpenCertificate(void)
{
    const char *path = getenv("KSHIELD_CERT");
    return path ? fopen(path, "rb") : NULL;
}

int kshieldGetStatus(void)
{
    FILE *f = OpenCertificate();
    if (f == NULL)
    {
        return KSHIELD_STATUS_DISCONNECTED;
    }
    fclose(f);
    return KSHIELD_STATUS_AUTHENTICATED;
}

int kshieldStatusChanged(void)
{
    int status = kshieldGetStatus();
    int changed = status != lastStatus;
    lastStatus = status;
    if (changed && statusCallback != NULL)
    {
        statusCallback(status);
    }
    return changed;
}

int kshieldRequestAuthCertificate(const char *apiKey, const char *sessionId, int certType,
                                  unsigned char **certData, int *certDataSize)
{
    FILE *f = OpenCertificate();
    if (loggingCallback != NULL)
    {
        loggingCallback(KSHIELD_LOG_INFO, f ? "authentication certificate requested" : "no user is authenticated");
    }
    *certData = NULL;
    *certDataSize = 0;
    if (f == NULL)
    {
        return KSHIELD_UNAUTHENTICATED;
    }
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    rewind(f);
    *certData = malloc(size);
    *certDataSize = (int)fread(*certData, 1, size, f);
    fclose(f);
    return KSHIELD_OK;
}

int kshieldGetCertificate(void *nonce, int timeoutSeconds, unsigned char **certData, int *certDataSize)
{
    return kshieldRequestAuthCertificate("", "-", 1, certData, certDataSize);
}

void kshieldFreeMemory(void *data)
{
    free(data);
}

void kshieldSetStatusCallback(StatusCallback callback)
{
    statusCallback = callback;
    if (callback != NULL)
    {
        callback(kshieldGetStatus());
    }
}

void kshieldSetLoggingCallback(LoggingCallback callback)
{
    loggingCallback = callback;
}
