/* Stand-in for server\shadnet\shadnet.exe, the game's shadNet service (not part of the launcher).
 * Listens on TCP 31313 (the game's shadNet connection: accepted and closed) and TCP 31315 (its
 * web API: answers any HTTP request with {"status":"ok"}) on every address of this machine.
 * While running it keeps worlds.cfg.running in its working folder, as the real one does; a
 * SIGTERM or SIGINT removes it, a kill leaves it behind. Runs until ended.
 */
#include <netinet/in.h>
#include <poll.h>
#include <signal.h>
#include <stdio.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

static void end(int sig) { (void)sig; unlink("worlds.cfg.running"); _exit(0); }

static int listen_on(int port) {
	int s = socket(AF_INET, SOCK_STREAM, 0), on = 1;
	setsockopt(s, SOL_SOCKET, SO_REUSEADDR, &on, sizeof on);
	struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(port), .sin_addr.s_addr = htonl(INADDR_ANY) };
	if (bind(s, (struct sockaddr *)&a, sizeof a) || listen(s, 16)) { fprintf(stderr, "shadnet: port %d: ", port); perror(""); _exit(1); }
	return s;
}

int main(void) {
	struct pollfd p[2] = { { .fd = listen_on(31313), .events = POLLIN }, { .fd = listen_on(31315), .events = POLLIN } };
	signal(SIGTERM, end);
	signal(SIGINT, end);
	FILE *f = fopen("worlds.cfg.running", "w");
	if (f) fclose(f);
	fprintf(stderr, "shadnet (stand-in) listening on ports 31313 and 31315\n");
	for (;;) {
		if (poll(p, 2, -1) <= 0) continue;
		for (int i = 0; i < 2; i++) {
			if (!(p[i].revents & POLLIN)) continue;
			int c = accept(p[i].fd, NULL, NULL);
			if (c < 0) continue;
			if (i == 1) {
				static const char reply[] = "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 15\r\nConnection: close\r\n\r\n{\"status\":\"ok\"}";
				char request[4096];
				struct timeval wait = { 2, 0 };
				setsockopt(c, SOL_SOCKET, SO_RCVTIMEO, &wait, sizeof wait);
				if (read(c, request, sizeof request) > 0 && write(c, reply, sizeof reply - 1) < 0) perror("shadnet: reply");
			}
			close(c);
		}
	}
}
