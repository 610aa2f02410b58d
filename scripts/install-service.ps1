# Installs and starts the PCTimeGatekeeperService from the built TimeControl.Service.exe. Run elevated (Admin does).
$ErrorActionPreference = "Stop"
$root = Split-Path -Parent $PSScriptRoot
$name = "PCTimeGatekeeperService"
$exe = "Debug", "Release" |
    ForEach-Object { Join-Path $root "artifacts\TimeControl.Service\bin\$_\net8.0\TimeControl.Service.exe" } |
    Where-Object { Test-Path $_ } | Select-Object -First 1
if (-not $exe) { throw "TimeControl.Service.exe not found under $root\artifacts: run 'dotnet build TimeControl.sln' first." }

if (-not (Get-Service $name -ErrorAction SilentlyContinue)) {
    New-Service -Name $name -BinaryPathName "`"$exe`"" -DisplayName "PC Time Gatekeeper" -StartupType Automatic | Out-Null
}
Start-Service $name
Write-Host "$name installed from $exe and started."
