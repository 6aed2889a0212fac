# Binds the wireless debugger's virtual CMSIS-DAP v2 (USB\VID_0D28&PID_0204) to WinUSB with
# usbdap_winusb.inf beside this script: makes a catalog for the INF, signs it with a self-signed
# code-signing certificate made and trusted here (Root, TrustedPublisher), and installs the INF
# with pnputil. The self-signed binding loads only with Windows test signing on.
# Relaunches itself elevated unless -NoElevate is given.
param([switch]$NoElevate)
$ErrorActionPreference = 'Stop'
$self = $MyInvocation.MyCommand.Path
$admin = ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole(
    [Security.Principal.WindowsBuiltInRole]::Administrator)
if (-not $NoElevate -and -not $admin) {
    Start-Process powershell.exe -Verb RunAs -Wait -ArgumentList "-NoProfile -ExecutionPolicy Bypass -File `"$self`" -NoElevate"
    exit
}

$dir = Split-Path -Parent $self
$inf = Join-Path $dir 'usbdap_winusb.inf'
$cat = Join-Path $dir 'usbdap_winusb.cat'
New-FileCatalog -Path $inf -CatalogFilePath $cat -CatalogVersion 2.0 | Out-Null

$cert = New-SelfSignedCertificate -Type CodeSigningCert -Subject 'CN=AI Wireless Debugger WinUSB' -CertStoreLocation Cert:\LocalMachine\My
foreach ($name in 'Root', 'TrustedPublisher') {
    $store = New-Object Security.Cryptography.X509Certificates.X509Store $name, 'LocalMachine'
    $store.Open('ReadWrite')
    $store.Add($cert)
    $store.Close()
}
Set-AuthenticodeSignature -FilePath $cat -Certificate $cert | Out-Null

pnputil /add-driver "$inf" /install
