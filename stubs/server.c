/* Stand-in for server\WelvaVelServer.exe, the game's online server (not part of the launcher).
 *
 *   WelvaVelServer.exe --data DIR --invite TOKEN [--shadnet DIR] [--require-pass] [--list NAME]
 *                      [--gt7-eboot FILE]
 *
 * Listens on TCP port 7890 on every address of this machine and answers over HTTP:
 *   GET /                     the status page: whether it has a token, its listing, the players
 *   GET /welvavel/info        {"name", "token"}: how the launcher's Find servers knows it
 *   GET /welvavel/invite/join ?token=&online=&secret=&pass=[&password=]: checks the invite token
 *                             (and with --require-pass that a pass came); gives each online ID a
 *                             password, kept for the install (secret) that took the ID, in
 *                             DIR/accounts.txt as "id secret password" lines
 * With --list NAME and WELVAVEL_SERVICES set (http://127.0.0.1:PORT, the web stand-in), it enters
 * itself in the public directory ($WELVAVEL_SERVICES/accounts.example/servers) at the start and
 * every 30 seconds. Runs until killed.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <poll.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

static const char *data = ".", *token = "", *name = NULL;
static int require_pass = 0;

/* The value of field KEY in query Q, URL-decoded into OUT (empty when missing). */
static void field(const char *q, const char *key, char *out, size_t size) {
	size_t n = strlen(key), k = 0;
	out[0] = 0;
	for (const char *p = q; p && *p; p = strchr(p, '&') ? strchr(p, '&') + 1 : NULL) {
		if (strncmp(p, key, n) || p[n] != '=') continue;
		for (p += n + 1; *p && *p != '&' && k + 1 < size; p++) {
			unsigned c;
			if (*p == '%' && sscanf(p + 1, "%2x", &c) == 1) { out[k++] = (char)c; p += 2; }
			else out[k++] = *p == '+' ? ' ' : *p;
		}
		out[k] = 0;
		return;
	}
}

/* Answers a join: the password for the ID, or why not, as JSON into OUT. */
static void join(const char *q, char *out, size_t size) {
	char given[64], id[64], secret[128], pass[256], password[128], path[4096], line[512];
	field(q, "token", given, sizeof given);
	field(q, "online", id, sizeof id);
	field(q, "secret", secret, sizeof secret);
	field(q, "pass", pass, sizeof pass);
	field(q, "password", password, sizeof password);
	if (strcmp(given, token)) { snprintf(out, size, "{\"result\":false,\"message\":\"This invite code is no longer valid. Ask for a new one.\"}"); return; }
	if (require_pass && !*pass) { snprintf(out, size, "{\"result\":false,\"message\":\"This server wants a signed-in account.\"}"); return; }
	if (!*id || !*secret || strpbrk(id, " \"\\") || strpbrk(secret, " \"\\") || strpbrk(password, " \"\\")) {
		snprintf(out, size, "{\"result\":false,\"message\":\"The join request is incomplete.\"}");
		return;
	}
	snprintf(path, sizeof path, "%s/accounts.txt", data);
	FILE *f = fopen(path, "r");
	while (f && fgets(line, sizeof line, f)) {
		char i[64], s[128], p[128];
		if (sscanf(line, "%63s %127s %127s", i, s, p) != 3 || strcasecmp(i, id)) continue;
		fclose(f);
		if (strcmp(s, secret) && strcmp(p, password))
			snprintf(out, size, "{\"result\":false,\"message\":\"The online ID %s is taken on this server.\"}", id);
		else
			snprintf(out, size, "{\"result\":true,\"password\":\"%s\"}", p);
		return;
	}
	if (f) fclose(f);
	if (!*password) {
		FILE *r = fopen("/dev/urandom", "rb");
		unsigned char b[8];
		if (!r || fread(b, 1, sizeof b, r) != sizeof b) { snprintf(out, size, "{\"result\":false,\"message\":\"No randomness.\"}"); if (r) fclose(r); return; }
		fclose(r);
		for (int k = 0; k < 8; k++) sprintf(password + 2 * k, "%02x", b[k]);
	}
	f = fopen(path, "a");
	if (!f) { snprintf(out, size, "{\"result\":false,\"message\":\"Cannot write %s.\"}", path); return; }
	fprintf(f, "%s %s %s\n", id, secret, password);
	fclose(f);
	snprintf(out, size, "{\"result\":true,\"password\":\"%s\"}", password);
}

static void status(char *out, size_t size) {
	char path[4096], line[512], id[64];
	size_t k = snprintf(out, size, "WelvaVelServer (stand-in) on port 7890\ninvite token set: %s\nlisted publicly: %s\nplayers:",
	                    *token ? "yes" : "no", name ? name : "no");
	snprintf(path, sizeof path, "%s/accounts.txt", data);
	FILE *f = fopen(path, "r");
	while (f && fgets(line, sizeof line, f) && k + 80 < size)
		if (sscanf(line, "%63s", id) == 1) k += snprintf(out + k, size - k, " %s", id);
	if (f) fclose(f);
	snprintf(out + k, size - k, "\n");
}

/* Enters this server in the public directory of the web stand-in. */
static void announce(void) {
	const char *services = getenv("WELVAVEL_SERVICES");
	char host[64], body[256], request[1024];
	int port;
	if (!name || !services || sscanf(services, "http://%63[^:/]:%d", host, &port) != 2) return;
	int s = socket(AF_INET, SOCK_STREAM, 0);
	struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(port) };
	inet_pton(AF_INET, host, &a.sin_addr);
	if (connect(s, (struct sockaddr *)&a, sizeof a) == 0) {
		int n = snprintf(body, sizeof body, "{\"name\":\"%s\",\"port\":7890,\"token\":\"%s\"}", name, token);
		n = snprintf(request, sizeof request, "POST /accounts.example/servers HTTP/1.1\r\nHost: %s\r\nContent-Type: application/json\r\n"
		             "Content-Length: %d\r\nConnection: close\r\n\r\n%s", host, n, body);
		if (write(s, request, n) == n) while (read(s, request, sizeof request) > 0) {}
	}
	close(s);
}

int main(int argc, char **argv) {
	for (int i = 1; i < argc; i++) {
		if (!strcmp(argv[i], "--data") && i + 1 < argc) data = argv[++i];
		else if (!strcmp(argv[i], "--invite") && i + 1 < argc) token = argv[++i];
		else if (!strcmp(argv[i], "--list") && i + 1 < argc) name = argv[++i];
		else if (!strcmp(argv[i], "--require-pass")) require_pass = 1;
		else if ((!strcmp(argv[i], "--shadnet") || !strcmp(argv[i], "--gt7-eboot")) && i + 1 < argc) i++;
	}
	signal(SIGPIPE, SIG_IGN); /* a client that only checks the port hangs up before the reply */
	mkdir(data, 0755);
	int listener = socket(AF_INET, SOCK_STREAM, 0), on = 1;
	setsockopt(listener, SOL_SOCKET, SO_REUSEADDR, &on, sizeof on);
	struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(7890), .sin_addr.s_addr = htonl(INADDR_ANY) };
	if (bind(listener, (struct sockaddr *)&a, sizeof a) || listen(listener, 16)) { perror("WelvaVelServer: port 7890"); return 1; }
	fprintf(stderr, "WelvaVelServer (stand-in) listening on port 7890, data in %s\n", data);
	time_t announced = 0;
	for (;;) {
		if (time(NULL) - announced >= 30) { announce(); announced = time(NULL); }
		struct pollfd p = { .fd = listener, .events = POLLIN };
		if (poll(&p, 1, 1000) <= 0) continue;
		int c = accept(listener, NULL, NULL);
		if (c < 0) continue;
		struct timeval wait = { 5, 0 };
		setsockopt(c, SOL_SOCKET, SO_RCVTIMEO, &wait, sizeof wait);
		char request[8192], path[4096] = "", reply[8192];
		size_t got = 0;
		ssize_t n;
		while (got + 1 < sizeof request && (n = read(c, request + got, sizeof request - 1 - got)) > 0) {
			got += n;
			request[got] = 0;
			if (strstr(request, "\r\n\r\n")) break;
		}
		request[got] = 0;
		sscanf(request, "GET %4095s", path);
		char *query = strchr(path, '?');
		if (query) *query++ = 0;
		const char *kind = "application/json";
		int code = 200;
		if (!strcmp(path, "/welvavel/invite/join")) join(query, reply, sizeof reply);
		else if (!strcmp(path, "/welvavel/info")) snprintf(reply, sizeof reply, "{\"name\":\"%s\",\"token\":\"%s\"}", name ? name : "WelvaVelServer", token);
		else if (!strcmp(path, "/")) { status(reply, sizeof reply); kind = "text/plain"; }
		else { snprintf(reply, sizeof reply, "{\"result\":false,\"message\":\"Not found.\"}"); code = 404; }
		char head[256];
		int h = snprintf(head, sizeof head, "HTTP/1.1 %d %s\r\nContent-Type: %s\r\nContent-Length: %zu\r\nConnection: close\r\n\r\n",
		                 code, code == 200 ? "OK" : "Not Found", kind, strlen(reply));
		if (write(c, head, h) == h && write(c, reply, strlen(reply)) < 0) perror("WelvaVelServer: reply");
		close(c);
	}
}
