@echo off
rem Lets the KitchenDisplaySystem plugin listen on the given ports without administrator rights.
rem Run once as administrator with both plugin ports, for example: KDS-ports.cmd 4400 4405
if "%~1"=="" (echo Usage: %~nx0 port [port ...] & exit /b 1)
:next
if "%~1"=="" goto :eof
netsh http add urlacl url=http://*:%~1/ sddl=D:(A;;GX;;;WD)
netsh advfirewall firewall add rule name="KitchenDisplaySystem %~1" dir=in action=allow protocol=TCP localport=%~1
shift
goto next
