#!/usr/bin/env bash
# The project's one entry point (see README.md):
#   ./run.sh test    installs what is missing, starts MariaDB, builds, runs all tests
#   ./run.sh start   the same set-up, then runs the service under mono-service in the foreground
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
# Tesseract, behind the engines' stand-ins, reads on the caller's thread alone (no OpenMP team inside the service).
export OMP_THREAD_LIMIT=1
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

PACKAGES="mono-complete mariadb-server mariadb-client libtesseract-dev tesseract-ocr-eng socat libvlc-dev vlc-plugin-base vlc-plugin-video-output ffmpeg gcc make xvfb xauth"
DB_NAME=spz
DB_USER=spz

install_deps()
{
    local missing=""
    for p in $PACKAGES; do
        dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
    done
    if [ -n "$missing" ]; then
        export DEBIAN_FRONTEND=noninteractive
        apt-get update -qq
        apt-get install -y -qq $missing >/dev/null
    fi
}

db_up()
{
    if ! mariadb-admin ping --silent >/dev/null 2>&1; then
        (service mariadb start || service mysql start) >/dev/null 2>&1 || true
        for i in $(seq 1 30); do
            mariadb-admin ping --silent >/dev/null 2>&1 && break
            sleep 1
        done
    fi
    mariadb -e "CREATE DATABASE IF NOT EXISTS $DB_NAME;
        CREATE USER IF NOT EXISTS '$DB_USER'@'localhost' IDENTIFIED BY '';
        CREATE USER IF NOT EXISTS '$DB_USER'@'127.0.0.1' IDENTIFIED BY '';
        GRANT ALL ON $DB_NAME.* TO '$DB_USER'@'localhost';
        GRANT ALL ON $DB_NAME.* TO '$DB_USER'@'127.0.0.1';"
    if [ -f SPZCommons/sql/schema.sql ] && [ -z "$(mariadb -N -e "SHOW TABLES FROM $DB_NAME LIKE 'databaseInfo'")" ]; then
        mariadb "$DB_NAME" < SPZCommons/sql/schema.sql
    fi
    # The values Connection reads (HKLM\Software\ZalviniaGroup\MainService); an empty password needs no decryption.
    csharp -e "var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"Software\\ZalviniaGroup\\MainService\");
        k.SetValue(\"server\", \"127.0.0.1\"); k.SetValue(\"database\", \"$DB_NAME\"); k.SetValue(\"user\", \"$DB_USER\"); k.SetValue(\"password\", \"\");" >/dev/null
}

build()
{
    if [ -f stubs/Makefile ]; then make -s -C stubs; fi
    dotnet build SPZ.sln -nologo -v q
}

# A lane's COM port may be the pty of the speed-sensor stand-in: Mono opens a pty only with the
# modem lines stubs/ptyserial gives it (README, Stand-ins).
preload()
{
    export LD_PRELOAD="$PWD/stubs/ptyserial/libptyserial.so"
}

case "${1:-}" in
    test)
        install_deps
        db_up
        build
        preload
        # WinForms (the grid of job 20's test) needs a display: Xvfb's.
        xvfb-run -a dotnet test SPZ.sln --no-build -nologo
        ;;
    start)
        install_deps
        db_up
        build
        preload
        cd SPZServerSerivce/bin/Debug/net48
        exec mono-service --no-daemon SPZServerService.exe
        ;;
    *)
        echo "usage: $0 test|start" >&2
        exit 2
        ;;
esac
