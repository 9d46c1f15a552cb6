/* Stand-in for urlmon's Internet zone manager. CoInternetCreateZoneManager hands back an object with
   IInternetZoneManager's vtable; GetZoneActionPolicy answers the DWORD held by the environment variable
   URLMON_POLICY_<zone>_<action in hex>, e.g. URLMON_POLICY_1_1A00=0x20000, and E_FAIL when none is set.
   The other methods answer E_NOTIMPL. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define S_OK 0
#define E_NOINTERFACE ((int32_t)0x80004002)
#define E_NOTIMPL ((int32_t)0x80004001)
#define E_FAIL ((int32_t)0x80004005)
#define E_INVALIDARG ((int32_t)0x80070057)

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } guid_t;

static const guid_t IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const guid_t IID_IInternetZoneManager = { 0x79eac9ef, 0xbaf9, 0x11ce, { 0x8c, 0x82, 0x00, 0xaa, 0x00, 0x4b, 0xa9, 0x0b } };

typedef struct zone_manager {
	void **vtbl;
	int32_t refs;
} zone_manager;

static int32_t query_interface(zone_manager *self, const guid_t *iid, void **out)
{
	if (!memcmp(iid, &IID_IUnknown, sizeof(guid_t)) || !memcmp(iid, &IID_IInternetZoneManager, sizeof(guid_t))) {
		self->refs++;
		*out = self;
		return S_OK;
	}
	*out = NULL;
	return E_NOINTERFACE;
}

static uint32_t add_ref(zone_manager *self)
{
	return (uint32_t)++self->refs;
}

static uint32_t release(zone_manager *self)
{
	int32_t refs = --self->refs;
	if (refs == 0)
		free(self);
	return (uint32_t)refs;
}

static int32_t get_zone_action_policy(zone_manager *self, uint32_t zone, uint32_t action, uint8_t *policy,
				      uint32_t size, uint32_t zone_reg)
{
	char name[64];
	const char *value;
	uint32_t dword;
	snprintf(name, sizeof name, "URLMON_POLICY_%u_%X", zone, action);
	value = getenv(name);
	if (!value)
		return E_FAIL;
	if (size < sizeof dword)
		return E_INVALIDARG;
	dword = (uint32_t)strtoul(value, NULL, 0);
	memcpy(policy, &dword, sizeof dword);
	return S_OK;
}

static int32_t not_implemented(void)
{
	return E_NOTIMPL;
}

static void *vtable[] = {
	(void *)query_interface, (void *)add_ref, (void *)release,
	(void *)not_implemented, /* GetZoneAttributes */
	(void *)not_implemented, /* SetZoneAttributes */
	(void *)not_implemented, /* GetZoneCustomPolicy */
	(void *)not_implemented, /* SetZoneCustomPolicy */
	(void *)get_zone_action_policy,
	(void *)not_implemented, /* SetZoneActionPolicy */
	(void *)not_implemented, /* PromptAction */
	(void *)not_implemented, /* LogAction */
	(void *)not_implemented, /* CreateZoneEnumerator */
	(void *)not_implemented, /* GetZoneAt */
	(void *)not_implemented, /* DestroyZoneEnumerator */
	(void *)not_implemented, /* CopyTemplatePoliciesToZone */
};

int32_t CoInternetCreateZoneManager(void *service_provider, zone_manager **out, uint32_t reserved)
{
	zone_manager *manager = malloc(sizeof *manager);
	if (!manager)
		return E_FAIL;
	manager->vtbl = vtable;
	manager->refs = 1;
	*out = manager;
	return S_OK;
}
