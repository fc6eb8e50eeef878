/* Stand-in for tunnel.dll, the WireGuard tunnel library. Key pairs are real X25519 keys made
   with OpenSSL; the tunnel itself, a network device, is not built: the service reads and checks
   its config, says which endpoint it tunnels to, and stays up until it is stopped (SIGTERM). */
#include <openssl/evp.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "utf16.h"

int32_t WireGuardGenerateKeypair(uint8_t public_key[32], uint8_t private_key[32])
{
    EVP_PKEY *key = NULL;
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new_id(EVP_PKEY_X25519, NULL);
    size_t pub_len = 32, priv_len = 32;
    int ok = ctx && EVP_PKEY_keygen_init(ctx) > 0 && EVP_PKEY_keygen(ctx, &key) > 0
        && EVP_PKEY_get_raw_public_key(key, public_key, &pub_len) > 0
        && EVP_PKEY_get_raw_private_key(key, private_key, &priv_len) > 0;
    EVP_PKEY_free(key);
    EVP_PKEY_CTX_free(ctx);
    return ok;
}

static volatile sig_atomic_t stopped;

static void on_stop(int sig) { (void)sig; stopped = 1; }

/* The value of "Key = value" in the config, or NULL. */
static char *value_of(char *text, const char *key, char *out, size_t size)
{
    for (char *line = strtok(text, "\n"); line; line = strtok(NULL, "\n")) {
        size_t n = strlen(key);
        if (strncmp(line, key, n) != 0) continue;
        char *v = line + n;
        while (*v == ' ' || *v == '=') v++;
        snprintf(out, size, "%.*s", (int)strcspn(v, "\r"), v);
        return *out ? out : NULL;
    }
    return NULL;
}

int32_t WireGuardTunnelService(const uint16_t *config_file)
{
    char path[4096], text[65536], copy[65536], endpoint[512], scratch[512];
    utf8(config_file, path, sizeof path);

    FILE *f = fopen(path, "r");
    if (!f) { fprintf(stderr, "tunnel: cannot read %s\n", path); return 0; }
    size_t len = fread(text, 1, sizeof text - 1, f);
    fclose(f);
    text[len] = 0;

    char *peer = strstr(text, "[Peer]");
    strcpy(copy, text);
    int ok = strstr(text, "[Interface]") && peer && value_of(copy, "PrivateKey", scratch, sizeof scratch);
    if (ok) { strcpy(copy, peer); ok = value_of(copy, "PublicKey", scratch, sizeof scratch) != NULL; }
    if (ok) { strcpy(copy, peer); ok = value_of(copy, "Endpoint", endpoint, sizeof endpoint) != NULL; }
    if (!ok) { fprintf(stderr, "tunnel: %s is not a tunnel config\n", path); return 0; }

    struct sigaction sa = { 0 };
    sa.sa_handler = on_stop;
    sigaction(SIGTERM, &sa, NULL);
    printf("tunnel: up, tunnelling to %s\n", endpoint);
    fflush(stdout);
    struct timespec tick = { 0, 100 * 1000 * 1000 };
    while (!stopped) nanosleep(&tick, NULL);
    printf("tunnel: stopped\n");
    fflush(stdout);
    return 1;
}
