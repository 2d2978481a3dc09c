# Stand-in for the helper script jarvis-server.ps1, which this repository doesn't hold: a small
# HTTP listener on localhost:48765 with only what the app calls. api/ping answers {"ok":true};
# api/log?m=TEXT appends TEXT, timestamped, to jarvis-server-log.txt beside this script.
# -NoWindow is taken and changes nothing: this stand-in has no window.
param([switch]$NoWindow)
$log = Join-Path $PSScriptRoot 'jarvis-server-log.txt'
$http = [System.Net.HttpListener]::new()
$http.Prefixes.Add('http://localhost:48765/')
$http.Start()
while ($http.IsListening) {
    $c = $http.GetContext()
    $body = '{"ok":true}'
    switch ($c.Request.Url.AbsolutePath) {
        '/api/ping' { }
        '/api/log' { Add-Content $log ((Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + '  ' + $c.Request.QueryString['m']) }
        default { $c.Response.StatusCode = 404; $body = '{"ok":false}' }
    }
    $bytes = [Text.Encoding]::UTF8.GetBytes($body)
    $c.Response.ContentType = 'application/json'
    $c.Response.OutputStream.Write($bytes, 0, $bytes.Length)
    $c.Response.Close()
}
