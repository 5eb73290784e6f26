/*
 * Stand-in for ZawServiceAgent.dll, the native sign-in agent, which can't be had here.
 * ZaCmdFunc(cmd, target, request) takes and returns BSTR strings of JSON. Each target is its own
 * agent: 10001 registers a verify code, 10000 gives a token once a code is registered, 1 logs in
 * with settings read from ZAW_SERVER_URL, ZAW_TRANSFER_URL and ZAW_AUTO_LOGOUT_DURATION.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_AGENTS 64
#define TEXT_SIZE 1024

static struct { int target; char code[TEXT_SIZE]; } agents[MAX_AGENTS];
static int agent_count;
static unsigned long token_count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* .NET on Linux reads the byte length from the uint32 before the characters and frees the block
 * at the characters minus sizeof(void*). */
static uint16_t *to_bstr(const char *text)
{
  size_t n = strlen(text);
  char *block = malloc(sizeof(void *) + n * 2 + 2);
  uint16_t *chars = (uint16_t *)(block + sizeof(void *));
  ((uint32_t *)chars)[-1] = (uint32_t)(n * 2);
  for (size_t i = 0; i <= n; i++)
    chars[i] = (unsigned char)text[i];
  return chars;
}

/* The request's UTF-16 characters narrowed to one byte each (others become '?'). */
static void from_utf16(const uint16_t *request, char *out)
{
  size_t i = 0;
  for (; request && request[i] && i < TEXT_SIZE - 1; i++)
    out[i] = request[i] < 128 ? (char)request[i] : '?';
  out[i] = 0;
}

/* The string value of "key" in a flat JSON object, or "" when it is missing. */
static void json_string(const char *json, const char *key, char *out)
{
  char quoted[64];
  snprintf(quoted, sizeof quoted, "\"%s\"", key);
  const char *p = strstr(json, quoted);
  size_t n = 0;
  if (p && (p = strchr(p + strlen(quoted), ':')) && (p = strchr(p, '"')))
    for (p++; p[n] && p[n] != '"' && n < TEXT_SIZE - 1; n++)
      out[n] = p[n];
  out[n] = 0;
}

static void base64(const char *in, char *out)
{
  static const char abc[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
  size_t n = strlen(in), o = 0;
  for (size_t i = 0; i < n; i += 3)
  {
    uint32_t v = (unsigned char)in[i] << 16;
    if (i + 1 < n) v |= (unsigned char)in[i + 1] << 8;
    if (i + 2 < n) v |= (unsigned char)in[i + 2];
    out[o++] = abc[v >> 18 & 63];
    out[o++] = abc[v >> 12 & 63];
    out[o++] = i + 1 < n ? abc[v >> 6 & 63] : '=';
    out[o++] = i + 2 < n ? abc[v & 63] : '=';
  }
  out[o] = 0;
}

static const char *setting(const char *name, const char *fallback)
{
  const char *value = getenv(name);
  return value && *value ? value : fallback;
}

/* The agent of a target, made on first use; NULL when all are taken. */
static char *agent_code(int target)
{
  for (int i = 0; i < agent_count; i++)
    if (agents[i].target == target)
      return agents[i].code;
  if (agent_count == MAX_AGENTS)
    return NULL;
  agents[agent_count].target = target;
  agents[agent_count].code[0] = 0;
  return agents[agent_count++].code;
}

static void reply(char *out, const char *code, int status, const char *reason)
{
  snprintf(out, 4 * TEXT_SIZE, "{\"return_code\":\"%s\",\"http_status_code\":\"%d\",\"http_status_reason\":\"%s\"", code, status, reason);
}

uint16_t *ZaCmdFunc(int cmd, int target, const uint16_t *request)
{
  char text[TEXT_SIZE], value[TEXT_SIZE], token[64], raw[2 * TEXT_SIZE], out[4 * TEXT_SIZE];
  from_utf16(request, text);
  pthread_mutex_lock(&lock);
  char *code = agent_code(target);

  if (!code)
    reply(out, "9", 503, "Too many targets");
  else if (cmd == 10001)
  {
    json_string(text, "verifycode", value);
    if (*value)
    {
      strcpy(code, value);
      reply(out, "0", 200, "OK");
    }
    else
      reply(out, "1", 400, "Empty verify code");
  }
  else if (cmd == 10000)
  {
    if (*code)
    {
      snprintf(token, sizeof token, "za-%d-%lu-%ld", target, ++token_count, (long)time(NULL));
      snprintf(value, sizeof value, "{\"access_token\":\"%s\",\"token_type\":\"Bearer\",\"expires_in\":3600}", token);
      base64(value, raw);
      reply(out, "0", 200, "OK");
      snprintf(out + strlen(out), sizeof out - strlen(out), ",\"response_raw\":\"%s\"", raw);
    }
    else
      reply(out, "2", 401, "No verify code registered");
  }
  else if (cmd == 1)
  {
    json_string(text, "symbolicName", value);
    reply(out, "0", 200, "OK");
    snprintf(out + strlen(out), sizeof out - strlen(out), ",\"response\":\"%s\",\"result\":\"%s\",\"serverURL\":\"%s\"",
             *value ? "Logged in" : "No symbolic name", *value ? "0" : "1", setting("ZAW_SERVER_URL", ""));
    if (*setting("ZAW_TRANSFER_URL", ""))
      snprintf(out + strlen(out), sizeof out - strlen(out), ",\"transferURL\":\"%s\"", setting("ZAW_TRANSFER_URL", ""));
    snprintf(out + strlen(out), sizeof out - strlen(out), ",\"autoLogoutDuration\":\"%s\"", setting("ZAW_AUTO_LOGOUT_DURATION", "0"));
  }
  else
    reply(out, "3", 400, "Unknown command");

  pthread_mutex_unlock(&lock);
  strcat(out, "}");
  return to_bstr(out);
}
