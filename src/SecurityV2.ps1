# Puts in place (Repair) or checks (Verify) the CAD user's rights on the shared data folder,
# %ProgramData%\Kata. The installer action has checked both arguments already.
# Repair: creates the folder if it is missing and grants the SID Modify on it, inherited by every
# file and folder below; /grant:r replaces an earlier explicit grant of that SID. Exits with
# icacls's exit code.
# Verify: exits 0 when the folder's DACL holds that grant (0x1301bf is Modify), else 1, also when
# the folder is missing.
param([string]$Mode, [string]$CadUserSid)

$folder = Join-Path $env:ProgramData 'Kata'
if ($Mode -eq 'Repair') {
    $null = New-Item -ItemType Directory -Force -Path $folder
    icacls.exe $folder /grant:r "*${CadUserSid}:(OI)(CI)M"
    exit $LASTEXITCODE
}

# /save writes the DACL as SDDL in UTF-16; it stays empty when icacls fails.
$saved = [IO.Path]::GetTempFileName()
try {
    icacls.exe $folder /save $saved
    $sddl = [IO.File]::ReadAllText($saved, [Text.Encoding]::Unicode)
} finally {
    Remove-Item -LiteralPath $saved
}
if ($sddl.Contains("(A;OICI;0x1301bf;;;$CadUserSid)")) { exit 0 }
exit 1
