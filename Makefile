# make test: build everything and run every test; make app: start Link; make linker: link the sample files.
SHELL := /bin/bash
APP := 001_link/bin/Debug/Link.exe
export MONO_IOMAP := all

.PHONY: build test app linker
build:
	dotnet build 001_link/Link.csproj -v q -nologo
	dotnet build 002_LinkCore/LinkCore.csproj -v q -nologo
	dotnet build 001_link/src/Ocarina/Link/Ocarina.Link.csproj -v q -nologo

test: build
	dotnet test tests/LinkCore.Tests -v q -nologo
	dotnet test tests/Ocarina.Tests -v q -nologo
	dotnet build tests/Link.Tests -v q -nologo
	cd tests/Link.Tests/bin/Debug && xvfb-run -a mono xunit.console.exe Link.Tests.dll -parallel none

app:
	dotnet build 001_link/Link.csproj -v q -nologo
	if [ -n "$$DISPLAY" ]; then mono $(APP); else xvfb-run -a mono $(APP); fi

linker:
	dotnet run --project 001_link/src/Ocarina/Link -- samples/ocarina/main.oxml samples/ocarina/lib.oxml -c samples/ocarina/cpu.cxml -m samples/ocarina/map.mxml samples/ocarina/program.bxml
