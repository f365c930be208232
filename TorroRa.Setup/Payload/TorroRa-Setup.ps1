# Installs TorroRa for the current user: copies the app files extracted beside this script into the
# per-user install folder. Each "Progress:" line is a sentence the setup window shows.
param([string]$InstallDirectory)
$ErrorActionPreference = 'Stop'
if (-not $InstallDirectory) {
    $InstallDirectory = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'Programs/TorroRa'
}
Write-Output 'Progress: Preparing the install folder.'
New-Item -ItemType Directory -Force -Path $InstallDirectory | Out-Null
Write-Output 'Progress: Copying the TorroRa files.'
Copy-Item -Path (Join-Path $PSScriptRoot 'app/*') -Destination $InstallDirectory -Recurse -Force
Write-Output "Progress: TorroRa is installed in $InstallDirectory."
exit 0
