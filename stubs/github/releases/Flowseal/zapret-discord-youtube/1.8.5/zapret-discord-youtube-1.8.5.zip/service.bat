@echo off
set "LOCAL_VERSION=1.8.5"

:: External commands
if "%~1"=="status_zapret" (
    call :test_service zapret soft
    call :tcp_enable
    exit /b
)

if "%~1"=="load_game_filter" (
    call :game_switch_status
    exit /b
)

if "%1"=="admin" (
    echo Started with admin rights
) else (
    echo Requesting admin rights...
    powershell -Command "Start-Process 'cmd.exe' -ArgumentList '/c \"\"%~f0\" admin\"' -Verb RunAs"
    exit
)

:menu
cls
echo   ZAPRET SERVICE MANAGER v%LOCAL_VERSION%
echo   1. Install Service
echo   2. Remove Services
echo   3. Check Status
echo   0. Exit
set /p menu_choice=Enter choice (0-3): 
if "%menu_choice%"=="1" goto service_install
if "%menu_choice%"=="2" goto service_remove
if "%menu_choice%"=="3" goto service_status
if "%menu_choice%"=="0" exit /b
goto menu

:test_service
set "ServiceName=%~1"
set "ServiceStatus="
for /f "tokens=3 delims=: " %%A in ('sc query "%ServiceName%" ^| findstr /i "STATE"') do set "ServiceStatus=%%A"
set "ServiceStatus=%ServiceStatus: =%"
if "%ServiceStatus%"=="RUNNING" (
    if "%~2"=="soft" (
        echo "%ServiceName%" is ALREADY RUNNING as service, use "service.bat" and choose "Remove Services" first if you want to run standalone bat.
        pause
        exit /b
    ) else (
        echo "%ServiceName%" service is RUNNING.
    )
) else if not "%~2"=="soft" (
    echo "%ServiceName%" service is NOT running.
)
exit /b

:tcp_enable
netsh interface tcp show global | findstr /i "timestamps" | findstr /i "enabled" > nul || netsh interface tcp set global timestamps=enabled > nul 2>&1
exit /b

:game_switch_status
set "gameFlagFile=%~dp0utils\game_filter.enabled"
set "GameFilterTCP=12"
set "GameFilterUDP=12"
if exist "%gameFlagFile%" (
    set "GameFilterTCP=1024-65535"
    set "GameFilterUDP=1024-65535"
)
exit /b

:service_remove
net stop "zapret" > nul 2>&1
sc delete "zapret"
net stop "WinDivert" > nul 2>&1
sc delete "WinDivert" > nul 2>&1
pause
goto menu
