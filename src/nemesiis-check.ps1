# Read-only check of an IIS web server for the signs of a web shell and of commands run through IIS.
# It reads files and writes only the -Report and -Export files: it changes, deletes, starts, stops and
# sends nothing. Runs on Windows PowerShell 5.1 and PowerShell 7 alike.
param(
    [int]$Days = 30,
    [string]$Report,
    [string]$Export,
    [int]$MaxShow = 25,
    [string]$LogDir = "$env:SystemDrive\inetpub\logs\LogFiles",
    [string]$AspNetTempDir = "$env:SystemRoot\Microsoft.NET\Framework64\v4.0.30319\Temporary ASP.NET Files",
    [string]$SiteDir = "$env:SystemDrive\inetpub\wwwroot",
    [string]$WindowsTempDir = "$env:SystemRoot\Temp",
    [string]$EventLogDir = "$env:SystemRoot\System32\winevt\Logs",
    [string]$DefenderHistoryDir = "$env:ProgramData\Microsoft\Windows Defender\Scans\History\Service\DetectionHistory"
)

# The signs looked for, in every section; -match ignores case.
$Pattern = 'cmd(\.exe)?[ +]+/c|powershell(\.exe)?[ +]+-e|Process\.Start|FromBase64String|Assembly\.Load|whoami|WebShell|Backdoor:'

$ErrorActionPreference = 'Stop'
$TimeFormat = 'yyyy-MM-dd HH:mm:ss'
$now = Get-Date
$since = $now.AddDays(-$Days)
$shown = New-Object System.Collections.Generic.List[string]
$full = New-Object System.Collections.Generic.List[string]
$found = New-Object System.Collections.Generic.List[object]

function Say([string]$line) { $shown.Add($line); Write-Host $line }

function Format-Finding($hit, [int]$cut) {
    $text = $hit.Text
    if ($cut -gt 0) {
        $text = $text.Trim()
        if ($text.Length -gt $cut) { $text = $text.Substring(0, $cut) + '...' }
    }
    '{0}  {1}:{2}  {3}' -f $hit.Time.ToString($TimeFormat), $hit.Path, $hit.Line, $text
}

# Shares reading and writing, so that logs still being written can be read as well.
function Read-Bytes([string]$path) {
    $stream = New-Object IO.FileStream($path, [IO.FileMode]::Open, [IO.FileAccess]::Read, [IO.FileShare]'ReadWrite, Delete')
    try { $copy = New-Object IO.MemoryStream; $stream.CopyTo($copy); return ,$copy.ToArray() }
    finally { $stream.Dispose() }
}

# IIS logs are dated by the date and time fields (UTC) of each W3C line; every other file by its last
# write time, and only files last written within the window are read.
function Check-Section([string]$name, [string]$dir, [bool]$iis) {
    Say ''
    Say "== $name ($dir)"
    $hits = New-Object System.Collections.Generic.List[object]
    $filter = '*'
    if ($iis) { $filter = '*.log' }
    $files = @(Get-ChildItem -LiteralPath $dir -Filter $filter -Recurse -File -Force -ErrorAction SilentlyContinue -ErrorVariable unread)
    foreach ($problem in $unread) { Say "   Not checked: $($problem.TargetObject) ($($problem.Exception.Message))" }
    foreach ($file in $files) {
        if (-not $iis -and $file.LastWriteTime -lt $since) { continue }
        try { $bytes = Read-Bytes $file.FullName }
        catch { Say "   Not checked: $($file.FullName) ($($_.Exception.Message))"; continue }
        $texts = @([Text.Encoding]::UTF8.GetString($bytes))
        $split = '\r?\n'
        # Compiled pages, .evtx logs and Defender's records hold UTF-16LE text between binary data,
        # starting at even or at odd offsets.
        if ($texts[0].IndexOf([char]0) -ge 0) {
            $texts += [Text.Encoding]::Unicode.GetString($bytes)
            $texts += [Text.Encoding]::Unicode.GetString($bytes, 1, $bytes.Length - 1)
            $split = '[\x00-\x08\x0A-\x1F]+'
        }
        foreach ($text in $texts) {
            $number = 0
            foreach ($line in ($text -split $split)) {
                $number++
                if ($line -notmatch $Pattern) { continue }
                $time = $file.LastWriteTime
                if ($iis) {
                    # Directive lines ('#') and lines without a date and time do not parse, so are left out.
                    $fields = $line.Split(' ')
                    if (-not [datetime]::TryParseExact($fields[0] + ' ' + $fields[1], $TimeFormat,
                            [Globalization.CultureInfo]::InvariantCulture,
                            [Globalization.DateTimeStyles]::AssumeUniversal, [ref]$time)) { continue }
                    if ($time -lt $since) { continue }
                }
                $hits.Add([pscustomobject]@{ Time = $time; Section = $name; Path = $file.FullName; Line = $number; Text = $line })
            }
        }
    }
    Say "   $($hits.Count) found"
    foreach ($hit in ($hits | Select-Object -First $MaxShow)) { Say ('   ' + (Format-Finding $hit 150)) }
    if ($hits.Count -gt $MaxShow) { Say "   ... and $($hits.Count - $MaxShow) more: -Export saves them all." }
    $full.Add('')
    $full.Add("== $name ($dir): $($hits.Count) found")
    foreach ($hit in $hits) { $full.Add((Format-Finding $hit 0)); $found.Add($hit) }
}

Say "Computer: $([Environment]::MachineName)"
Say "Checked:  $($now.ToString($TimeFormat))"
Say "Window:   the last $Days days, since $($since.ToString($TimeFormat))"
$full.Add("Everything found, in full. It contains the attacker's code as text: keep it as a record, never run any of it.")
$full.AddRange($shown)

Check-Section 'IIS logs' $LogDir $true
Check-Section 'ASP.NET temporary files' $AspNetTempDir $false
Check-Section 'Web site files' $SiteDir $false
Check-Section 'Windows Temp' $WindowsTempDir $false
Check-Section 'Event logs' $EventLogDir $false
Check-Section 'Defender history' $DefenderHistoryDir $false

Say ''
if ($found.Count -gt 0) { Say "RESULT: $($found.Count) signs of a web shell or of commands run through IIS were found. Look into each one above." }
else { Say 'RESULT: no signs were found in the folders checked.' }

if ($Export) {
    $full.Add('')
    $full.Add('== Timeline, oldest first')
    foreach ($hit in ($found | Sort-Object Time)) {
        $full.Add(('{0}  {1}  {2}:{3}' -f $hit.Time.ToString($TimeFormat), $hit.Section, $hit.Path, $hit.Line))
    }
    [IO.File]::WriteAllLines($Export, $full.ToArray())
    Say "Everything found, with the timeline, saved to: $Export"
}
if ($Report) { [IO.File]::WriteAllLines($Report, $shown.ToArray()) }
exit 0
