/* Stand-in for a PJL printer on TCP: printer ADDRESS PORT DEVICEFOLDER answers on that address and
 * port as the device in that folder does (see pjl.h), one connection at a time, until it is
 * stopped. */
#include "pjl.h"

#include <arpa/inet.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    struct sockaddr_in addr;
    int one = 1;
    if (argc != 4)
    {
        fprintf(stderr, "usage: printer ADDRESS PORT DEVICEFOLDER\n");
        return 2;
    }
    memset(&addr, 0, sizeof(addr));
    addr.sin_family = AF_INET;
    addr.sin_port = htons(atoi(argv[2]));
    int s = socket(AF_INET, SOCK_STREAM, 0);
    setsockopt(s, SOL_SOCKET, SO_REUSEADDR, &one, sizeof(one));
    if (inet_pton(AF_INET, argv[1], &addr.sin_addr) != 1 || bind(s, (struct sockaddr *)&addr, sizeof(addr)) != 0 || listen(s, 4) != 0)
    {
        perror(argv[1]);
        return 1;
    }
    signal(SIGPIPE, SIG_IGN);
    printf("listening on %s:%s\n", argv[1], argv[2]);
    fflush(stdout);
    for (;;)
    {
        int c = accept(s, NULL, NULL);
        if (c < 0)
        {
            continue;
        }
        pjl_device d;
        unsigned char buf[65536];
        ssize_t n;
        pjl_init(&d, argv[3]);
        while ((n = read(c, buf, sizeof(buf))) > 0)
        {
            pjl_write(&d, buf, n);
            size_t m;
            while ((m = pjl_read(&d, buf, sizeof(buf))) > 0)
            {
                if (write(c, buf, m) < 0)
                {
                    break;
                }
            }
        }
        pjl_free(&d);
        close(c);
    }
}
