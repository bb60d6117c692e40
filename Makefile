# Builds the program, its tests and the stand-ins in stubs/; `make test` also runs the tests under Xvfb.

build:
	dotnet build tests

test: build
	xvfb-run -a dotnet test tests --no-build

.PHONY: build test
