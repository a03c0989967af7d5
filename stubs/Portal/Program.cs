// Stand-in for the game's web portal, which cannot be had here: it lets the launcher (src/Program.cs)
// sign in, restore and end a session, fetch the manifest, download the client and get a game entry URL
// against this machine. It listens on 127.0.0.1 at the port given on its command line and answers the
// launcher's calls in the shapes the launcher parses. Sign-in is not rebuilt: /auth hands every browser a
// code for the one login given on the command line. Codes and tokens are random and kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

internal static class Program
{
    private const string ManifestName = "ContraCity_Game.manifest.json";
    private static readonly Dictionary<string, string> issuedTokens = new Dictionary<string, string>();
    private static string accountLogin = "";
    private static string archiveName = "";
    private static byte[] archive = new byte[0];
    private static string manifestJson = "";

    private static int Main(string[] args)
    {
        int port;
        if (args.Length != 4 || !int.TryParse(args[0], out port))
        {
            Console.Error.WriteLine("usage: Portal.exe PORT GAME_FOLDER VERSION LOGIN");
            return 2;
        }
        accountLogin = args[3];
        Publish(Path.GetFullPath(args[1]), args[2]);
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("Portal stand-in on http://localhost:" + port + " publishing " + archiveName);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            ThreadPool.QueueUserWorkItem(delegate { Serve(client); });
        }
    }

    /// <summary>
    /// Zips every file of the game folder under Game/ and writes the manifest the launcher reads:
    /// the top-level sha256 comes before files, and each entry lists path, size and sha256 in that order.
    /// </summary>
    private static void Publish(string gameFolder, string version)
    {
        string[] files = Directory.GetFiles(gameFolder, "*", SearchOption.AllDirectories);
        Array.Sort(files, StringComparer.Ordinal);
        StringBuilder entries = new StringBuilder();
        using (MemoryStream buffer = new MemoryStream())
        {
            using (ZipArchive zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            {
                foreach (string file in files)
                {
                    string path = "Game/" + file.Substring(gameFolder.Length).TrimStart(Path.DirectorySeparatorChar, '/').Replace('\\', '/');
                    byte[] data = File.ReadAllBytes(file);
                    using (Stream target = zip.CreateEntry(path).Open())
                    {
                        target.Write(data, 0, data.Length);
                    }
                    if (entries.Length > 0) { entries.Append(','); }
                    entries.Append("{\"path\":" + Quote(path) + ",\"size\":" + data.Length
                        + ",\"sha256\":\"" + Sha256Hex(data) + "\"}");
                }
            }
            archive = buffer.ToArray();
        }
        archiveName = "ContraCity_Game-" + version + ".zip";
        manifestJson = "{\"version\":" + Quote(version) + ",\"archive\":" + Quote(archiveName)
            + ",\"sha256\":\"" + Sha256Hex(archive) + "\",\"files\":[" + entries + "]}";
    }

    private static void Serve(TcpClient client)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            try
            {
                StreamReader reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
                string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
                if (requestLine.Length < 2) { return; }
                string host = "localhost";
                int contentLength = 0;
                string header;
                while (!string.IsNullOrEmpty(header = reader.ReadLine()))
                {
                    int colon = header.IndexOf(':');
                    if (colon < 0) { continue; }
                    string name = header.Substring(0, colon).Trim();
                    string value = header.Substring(colon + 1).Trim();
                    if (name.Equals("Host", StringComparison.OrdinalIgnoreCase)) { host = value; }
                    if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) { int.TryParse(value, out contentLength); }
                }
                // Form bodies are percent-encoded ASCII, so characters and bytes are the same count.
                char[] body = new char[contentLength];
                int read = 0;
                while (read < contentLength)
                {
                    int count = reader.Read(body, read, contentLength - read);
                    if (count == 0) { break; }
                    read += count;
                }
                string target = requestLine[1];
                int queryStart = target.IndexOf('?');
                string path = Uri.UnescapeDataString(queryStart < 0 ? target : target.Substring(0, queryStart));
                string query = queryStart < 0 ? "" : target.Substring(queryStart + 1);
                string form = new string(body, 0, read);
                int status = Answer(requestLine[0] + " " + path, query, form, host, stream);
                Console.WriteLine(requestLine[0] + " " + path + " -> " + status);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
            }
        }
    }

    private static int Answer(string route, string query, string form, string host, NetworkStream stream)
    {
        switch (route)
        {
            case "GET /auth":
                string callback = QueryValue(query, "callback");
                if (callback.Length == 0) { return Refuse(stream, 400, "Не указан адрес возврата."); }
                return Send(stream, 302, "text/plain", new byte[0], callback + (callback.Contains("?") ? "&" : "?")
                    + "state=" + Uri.EscapeDataString(QueryValue(query, "state")) + "&code=" + Issue("code"));
            case "POST /api/auth/browser/exchange":
                if (!Take("code", QueryValue(form, "code"))) { return Refuse(stream, 400, "Код входа недействителен."); }
                return SendSession(stream);
            case "POST /api/auth/refresh":
                if (!Take("refresh", QueryValue(form, "refresh_token"))) { return Refuse(stream, 401, "Сессия недействительна."); }
                return SendSession(stream);
            case "POST /api/auth/logout":
                Take("refresh", QueryValue(form, "refresh_token"));
                return SendJson(stream, "{\"result\":true}");
            case "POST /api/auth/launch":
                if (!Known("refresh", QueryValue(form, "refresh_token"))) { return Refuse(stream, 401, "Сессия недействительна."); }
                return SendJson(stream, "{\"result\":true,\"launch_token\":\"" + Issue("launch") + "\"}");
            case "GET /session/launch":
                if (!Take("launch", QueryValue(query, "token"))) { return Refuse(stream, 404, "Ключ запуска недействителен."); }
                return Send(stream, 302, "text/plain", new byte[0], "https://" + host + "/ajax.php?ccid=" + RandomUrlToken());
            case "GET /downloads/" + ManifestName:
                return SendJson(stream, manifestJson);
        }
        if (route == "GET /downloads/" + archiveName) { return Send(stream, 200, "application/zip", archive, null); }
        return Refuse(stream, 404, "Не найдено.");
    }

    private static string Issue(string kind)
    {
        string token = RandomUrlToken();
        lock (issuedTokens) { issuedTokens[token] = kind; }
        return token;
    }

    private static bool Known(string kind, string token)
    {
        lock (issuedTokens)
        {
            string issuedKind;
            return issuedTokens.TryGetValue(token, out issuedKind) && issuedKind == kind;
        }
    }

    /// <summary>
    /// Removes a token of the given kind and tells whether it was issued, so each works once.
    /// </summary>
    private static bool Take(string kind, string token)
    {
        lock (issuedTokens) { return Known(kind, token) && issuedTokens.Remove(token); }
    }

    /// <summary>
    /// Answers a sign-in or refresh with a fresh refresh token for the portal's one login.
    /// </summary>
    private static int SendSession(NetworkStream stream)
    {
        return SendJson(stream, "{\"result\":true,\"refresh_token\":\"" + Issue("refresh") + "\",\"login\":" + Quote(accountLogin) + "}");
    }

    private static int SendJson(NetworkStream stream, string json)
    {
        return Send(stream, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json), null);
    }

    private static int Refuse(NetworkStream stream, int status, string error)
    {
        byte[] body = Encoding.UTF8.GetBytes("{\"result\":false,\"error\":" + Quote(error) + "}");
        return Send(stream, status, "application/json; charset=utf-8", body, null);
    }

    private static int Send(NetworkStream stream, int status, string contentType, byte[] body, string location)
    {
        string reason = status == 200 ? "OK" : status == 302 ? "Found" : status == 400 ? "Bad Request" : status == 401 ? "Unauthorized" : "Not Found";
        string header = "HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: " + contentType + "\r\nContent-Length: " + body.Length
            + (location == null ? "" : "\r\nLocation: " + location) + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
        byte[] headerBytes = Encoding.ASCII.GetBytes(header);
        stream.Write(headerBytes, 0, headerBytes.Length);
        stream.Write(body, 0, body.Length);
        stream.Flush();
        return status;
    }

    private static string QueryValue(string query, string key)
    {
        foreach (string pair in query.Split('&'))
        {
            string[] parts = pair.Split(new[] { '=' }, 2);
            if (parts.Length == 2 && Uri.UnescapeDataString(parts[0].Replace("+", " ")) == key)
            {
                return Uri.UnescapeDataString(parts[1].Replace("+", " "));
            }
        }
        return "";
    }

    private static string Quote(string value)
    {
        StringBuilder builder = new StringBuilder("\"");
        foreach (char c in value)
        {
            if (c == '"' || c == '\\') { builder.Append('\\').Append(c); }
            else if (c < ' ') { builder.Append("\\u").Append(((int)c).ToString("x4")); }
            else { builder.Append(c); }
        }
        return builder.Append('"').ToString();
    }

    private static string Sha256Hex(byte[] data)
    {
        using (SHA256 sha256 = SHA256.Create())
        {
            return BitConverter.ToString(sha256.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }

    private static string RandomUrlToken()
    {
        byte[] bytes = new byte[32];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create())
        {
            random.GetBytes(bytes);
        }
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
