# Stand-in for the PowerShell app: prints what the launcher handed it, and exits 23 once when a
# kernel update is pending, as the app does after it has updated its kernel.
param([switch]$Diagnostics)
$names = 'SNAPSAVE_LAUNCHER_MANAGED', 'SNAPSAVE_SKIP_KERNEL_UPDATE', 'SNAPSAVE_STARTUP_READY_EVENT'
$values = $names | ForEach-Object { "$_=$([Environment]::GetEnvironmentVariable($_))" }
Write-Output "Diagnostics=$Diagnostics $($values -join ' ')"
$pending = Join-Path $PSScriptRoot 'kernel-update.pending'
if ($env:SNAPSAVE_SKIP_KERNEL_UPDATE -ne '1' -and (Test-Path $pending)) {
    Remove-Item $pending
    exit 23
}
exit 0
