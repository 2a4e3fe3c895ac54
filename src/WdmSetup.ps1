# Driver setup that ClientDrivers runs from a temporary folder beside a verified copy of
# WdmSession.exe. ClientProbe prints one marker line on standard output; ClientPrepare and
# ClientRepair need an administrator. A failure writes one line of text to standard error and
# exits non-zero, and ClientDrivers shows that line.
param(
    [Parameter(Mandatory = $true)][ValidateSet('ClientProbe', 'ClientPrepare', 'ClientRepair')][string]$Mode,
    [string]$VendorArchive
)
$ErrorActionPreference = 'Stop'
# ClientDrivers reads both pipes as UTF-8. A run without a console keeps the default encoding.
try { [Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false } catch { }
trap {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
Set-Location -LiteralPath $PSScriptRoot

$ReaderId = 'USB\VID_058F&PID_9540'
# The hardware id that the controller driver in WDM\classic-wdm.zip declares for the root device
# that WdmSession.exe creates.
$ControllerId = 'USBIPWIN\root'
$Published = Join-Path $env:SystemRoot 'INF'
$PnpUtil = Join-Path $env:SystemRoot 'System32\pnputil.exe'

function Find-Inf([string]$Folder, [string]$HardwareId, [string]$Filter = '*.inf', [switch]$Recurse) {
    # A driver package names the hardware ids it installs in its .inf text. Packages in the
    # driver store are published as oemN.inf in the INF folder.
    Get-ChildItem -LiteralPath $Folder -Filter $Filter -File -Recurse:$Recurse -ErrorAction SilentlyContinue |
        Where-Object { (Get-Content -LiteralPath $_.FullName -Raw).IndexOf($HardwareId, [StringComparison]::OrdinalIgnoreCase) -ge 0 }
}

function Find-ReaderInf {
    # The same uninstall entry that SigmaDesktop looks for; its folder carries the reader driver.
    $entries = 'HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall\*',
        'HKLM:\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*',
        'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\*'
    foreach ($entry in Get-ItemProperty -Path $entries -ErrorAction SilentlyContinue) {
        if ($entry.DisplayName -like 'Sigma Plus*' -and $entry.InstallLocation) {
            $inf = Find-Inf $entry.InstallLocation.Trim('"') $ReaderId -Recurse | Select-Object -First 1
            if ($inf) { return $inf.FullName }
        }
    }
    return $null
}

function Invoke-PnpUtil([string[]]$Arguments) {
    & $PnpUtil @Arguments | Out-Null
    # 3010 asks for a restart; 259 means the package was added but no device needed it.
    if ($LASTEXITCODE -ne 0 -and $LASTEXITCODE -ne 3010 -and $LASTEXITCODE -ne 259) {
        throw "Windows не приняла драйвер (pnputil $($Arguments[0]), код $LASTEXITCODE). Перезагрузите Windows и повторите."
    }
}

if ($Mode -eq 'ClientProbe') {
    if (-not (Find-ReaderInf)) { [Console]::Out.WriteLine('SIGMA_DRIVERS_NEED_SIGMA') }
    elseif ((Find-Inf $Published $ReaderId 'oem*.inf') -and (Find-Inf $Published $ControllerId 'oem*.inf')) { [Console]::Out.WriteLine('SIGMA_DRIVERS_READY') }
    else { [Console]::Out.WriteLine('SIGMA_DRIVERS_PREPARE') }
    exit 0
}

$identity = [Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()
if (-not $identity.IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)) {
    $arguments = @('-NoLogo', '-NoProfile', '-NonInteractive', '-ExecutionPolicy', 'RemoteSigned', '-File', "`"$PSCommandPath`"", '-Mode', $Mode)
    if ($VendorArchive) { $arguments += @('-VendorArchive', "`"$VendorArchive`"") }
    try {
        $elevated = Start-Process -FilePath (Join-Path $PSHOME 'powershell.exe') -ArgumentList $arguments -Verb RunAs -Wait -PassThru -WorkingDirectory $PSScriptRoot
    }
    catch {
        # Start-Process fails this way when the Windows prompt is declined.
        [Console]::Out.WriteLine('SIGMA_DRIVERS_CANCELLED')
        exit 1223
    }
    # The elevated run has no pipe back to this one, so only its exit code is passed on.
    if ($elevated.ExitCode -ne 0) { [Console]::Error.WriteLine("Установка драйверов завершилась с кодом $($elevated.ExitCode). Перезагрузите Windows и повторите.") }
    exit $elevated.ExitCode
}

$reader = Find-ReaderInf
if (-not $reader) { throw 'Нажмите «Скачать Sigma» и установите Sigma Plus. В её папке нет драйвера считывателя.' }
if ($Mode -eq 'ClientRepair') {
    foreach ($inf in Find-Inf $Published $ReaderId 'oem*.inf') {
        Invoke-PnpUtil @('/delete-driver', $inf.Name, '/uninstall', '/force')
    }
}
# Repair also installs a missing controller, so the probe after it can report ready.
if (-not (Find-Inf $Published $ControllerId 'oem*.inf')) {
    if (-not $VendorArchive -or -not (Test-Path -LiteralPath $VendorArchive)) { throw 'В папке WDM нет архива classic-wdm.zip. Распакуйте архив программы целиком.' }
    # Expanded outside this folder, which ClientDrivers removes only when it is empty.
    $expanded = Join-Path ([IO.Path]::GetTempPath()) ('UsbFriends-WDM-' + [guid]::NewGuid().ToString('N'))
    try {
        Expand-Archive -LiteralPath $VendorArchive -DestinationPath $expanded
        $controller = Find-Inf $expanded $ControllerId -Recurse | Select-Object -First 1
        if (-not $controller) { throw 'В архиве classic-wdm.zip нет драйвера контроллера WDM. Распакуйте архив программы ещё раз.' }
        Invoke-PnpUtil @('/add-driver', $controller.FullName, '/install')
        # pnputil cannot create a root device, so the helper creates the controller itself.
        & (Join-Path $PSScriptRoot 'WdmSession.exe') install $expanded | Out-Null
        if ($LASTEXITCODE -ne 0) { throw "Не удалось создать контроллер WDM (код $LASTEXITCODE). Перезагрузите Windows и повторите." }
    }
    finally { Remove-Item -LiteralPath $expanded -Recurse -Force -ErrorAction SilentlyContinue }
}
Invoke-PnpUtil @('/add-driver', $reader)
exit 0
