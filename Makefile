SHELL := /bin/bash
XUNIT := $(HOME)/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
PASSWORD ?= secreta

build:
	dotnet build tests/Tests.csproj -c Release
	dotnet build example/Example.csproj -c Release

test: build
	. stubs/aws.sh; mono $(XUNIT) tests/bin/Release/net48/Tests.dll -noshadow -noappdomain; status=$$?; kill $$MOTO_PID; exit $$status

example: build
	. stubs/aws.sh; aws s3 cp src/settings.json s3://mrapp/demo/docs/settings.json > /dev/null; \
	mono example/bin/Release/net48/Example.exe ana "$(PASSWORD)" '{"pk":"cliente-1","sk":"2025-06","nombre":"Ana"}' docs/ principal; \
	status=$$?; kill $$MOTO_PID; exit $$status
