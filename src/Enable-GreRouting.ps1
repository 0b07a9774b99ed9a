# Turns IPv4 forwarding on for the LAN and WAN interfaces that GreWorker routes GRE between; run it as administrator.
param([Parameter(Mandatory)][string]$Lan, [Parameter(Mandatory)][string]$Wan)
Set-NetIPInterface -InterfaceAlias $Lan, $Wan -AddressFamily IPv4 -Forwarding Enabled
