# Stops and removes the PCTimeGatekeeperService, then re-enables the accounts it managed and secures the data
# folder (TimeControl.UninstallHelper.exe --all). Run elevated (Admin does).
$ErrorActionPreference = "Stop"
$root = Split-Path -Parent $PSScriptRoot
$name = "PCTimeGatekeeperService"
$service = Get-Service $name -ErrorAction SilentlyContinue
if ($service) {
    if ($service.Status -ne "Stopped") { Stop-Service $name -Force }
    sc.exe delete $name | Out-Null
}

$helper = "Debug", "Release" |
    ForEach-Object { Join-Path $root "artifacts\TimeControl.UninstallHelper\bin\$_\net8.0\TimeControl.UninstallHelper.exe" } |
    Where-Object { Test-Path $_ } | Select-Object -First 1
if (-not $helper) { throw "TimeControl.UninstallHelper.exe not found under $root\artifacts: accounts were not re-enabled." }
& $helper --all
if ($LASTEXITCODE -ne 0) { throw "Account recovery reported a failure (exit $LASTEXITCODE)." }
Write-Host "$name removed; accounts re-enabled."
