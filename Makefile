# make test: build everything and run every test; make app: start Link; make linker: link the sample files.
SHELL := /bin/bash
APP := 001_link/bin/Debug/Link.exe
export MONO_IOMAP := all
# The app asks this update server (the update server stand-in, `make update-server`), never link.zalrevio.ru.
export LINK_UPDATE_SERVER ?= http://127.0.0.1:8787/
# The full-tunnel check goes to the cp.cloudflare.com stand-in (stubs/TunnelCheck, started by `make app`).
export LINK_TUNNEL_CHECK ?= http://127.0.0.1:8788/generate_204

.PHONY: build test app linker update-server subscription-server
build:
	dotnet build 001_link/Link.csproj -v q -nologo
	dotnet build 002_LinkCore/LinkCore.csproj -v q -nologo
	dotnet build 001_link/src/Ocarina/Link/Ocarina.Link.csproj -v q -nologo
	for stub in stubs/*/*.csproj; do dotnet build "$$stub" -v q -nologo || exit 1; done

test: build
	dotnet test tests/LinkCore.Tests -v q -nologo
	dotnet test tests/Ocarina.Tests -v q -nologo
	dotnet build tests/Link.Tests -v q -nologo
	cd tests/Link.Tests/bin/Debug && xvfb-run -a mono xunit.console.exe Link.Tests.dll -parallel none

app:
	dotnet build 001_link/Link.csproj -v q -nologo
	dotnet build stubs/TunnelCheck -v q -nologo
	dotnet stubs/TunnelCheck/bin/Debug/net10.0/TunnelCheck.dll </dev/null & trap "kill $$!" EXIT; if [ -n "$$DISPLAY" ]; then mono $(APP); else xvfb-run -a mono $(APP); fi

linker:
	dotnet build stubs/OcarinaCoder -v q -nologo
	dotnet run --project 001_link/src/Ocarina/Link -- samples/ocarina/main.oxml samples/ocarina/lib.oxml -c samples/ocarina/cpu.cxml -m samples/ocarina/map.mxml samples/ocarina/program.bxml

# The update server stand-in on 127.0.0.1:8787, offering the installer stand-in as build 21.
# ARGS="--build 20" offers no newer build; ARGS="--tamper" serves a tampered installer.
update-server:
	dotnet build stubs/Installer/Installer.csproj -v q -nologo
	dotnet run --project stubs/UpdateServer -- $(ARGS)

# The subscription server stand-in: serves samples/subscriptions over https on 127.0.0.1:8443 with the certificate
# the local CA signs (both made and trusted by .ci/run). ARGS="--folder DIR --port N" serves another folder or port.
subscription-server:
	dotnet run --project stubs/SubscriptionServer -- $(ARGS)
