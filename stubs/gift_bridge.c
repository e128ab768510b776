/*
 * 替身：本地服务 gift_bridge.exe（外部程序，这里没有）。
 * 构建时在非 Windows 上编译成原生可执行文件 gift_bridge.exe，放在 gift_bridge_app.exe 旁边，
 * 这样 Process.GetProcessesByName("gift_bridge") 能找到它。只监听 127.0.0.1:19200：
 *   GET  /api             {"service":"gift_bridge"}
 *   GET  /license/status  永远未激活（授权检查：没有任何密钥、设置、日期或文件能让它答 /dashboard）
 *   GET  /license         授权页
 *   POST /shutdown        应答后退出
 *   其他                  404
 * 参数（--no-open）不用。
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <stdio.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

static void reply(int c, const char *status, const char *type, const char *body)
{
    char head[256];
    int n = snprintf(head, sizeof head,
                     "HTTP/1.1 %s\r\nContent-Type: %s; charset=utf-8\r\nContent-Length: %zu\r\nConnection: close\r\n\r\n",
                     status, type, strlen(body));
    write(c, head, n);
    write(c, body, strlen(body));
}

int main(void)
{
    int s = socket(AF_INET, SOCK_STREAM, 0), on = 1;
    struct sockaddr_in a = {0};
    a.sin_family = AF_INET;
    a.sin_port = htons(19200);
    a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    setsockopt(s, SOL_SOCKET, SO_REUSEADDR, &on, sizeof on);
    if (bind(s, (struct sockaddr *)&a, sizeof a) < 0 || listen(s, 16) < 0) { perror("gift_bridge"); return 1; }
    for (;;)
    {
        int c = accept(s, NULL, NULL);
        if (c < 0) continue;
        char req[4096] = {0}, method[16] = "", path[1024] = "";
        read(c, req, sizeof req - 1);
        sscanf(req, "%15s %1023s", method, path);
        path[strcspn(path, "?#")] = 0;
        int shutdown = 0;
        if (!strcmp(method, "GET") && !strcmp(path, "/api"))
            reply(c, "200 OK", "application/json", "{\"service\":\"gift_bridge\"}");
        else if (!strcmp(method, "GET") && !strcmp(path, "/license/status"))
            reply(c, "200 OK", "application/json", "{\"activated\":false,\"page\":\"/license\"}");
        else if (!strcmp(method, "GET") && !strcmp(path, "/license"))
            reply(c, "200 OK", "text/html",
                  "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>授权</title></head>"
                  "<body><p>授权未激活</p></body></html>");
        else if (!strcmp(method, "POST") && !strcmp(path, "/shutdown"))
        {
            reply(c, "200 OK", "application/json", "{\"ok\":true}");
            shutdown = 1;
        }
        else
            reply(c, "404 Not Found", "text/plain", "not found");
        close(c);
        if (shutdown) break;
    }
    close(s);
    return 0;
}
