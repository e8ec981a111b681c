# Copies the DLLs of a reviewed libmpv .zip into runtimes/win-x64/native beside MidiX, the first folder
# NativeAudioLibrary searches. It refuses the archive unless its SHA-256 is the one given, and downloads nothing.
param(
    [Parameter(Mandatory)] [string] $Archive,
    [Parameter(Mandatory)] [string] $Sha256,
    [Parameter(Mandatory)] [string] $MidiXFolder
)

$ErrorActionPreference = 'Stop'

$actual = (Get-FileHash -LiteralPath $Archive -Algorithm SHA256).Hash
# -ne compares strings without regard to case, so a lower-case hash matches too.
if ($actual -ne $Sha256) { throw "The SHA-256 of '$Archive' is $actual, not $Sha256. Nothing was copied." }

$target = Join-Path $MidiXFolder 'runtimes/win-x64/native'
$unpacked = Join-Path ([IO.Path]::GetTempPath()) ([IO.Path]::GetRandomFileName())
try {
    Expand-Archive -LiteralPath $Archive -DestinationPath $unpacked
    New-Item -ItemType Directory -Force -Path $target | Out-Null
    Get-ChildItem -LiteralPath $unpacked -Recurse -File -Filter '*.dll' | Copy-Item -Destination $target -PassThru | ForEach-Object FullName
}
finally {
    Remove-Item -LiteralPath $unpacked -Recurse -Force -ErrorAction Ignore
}
