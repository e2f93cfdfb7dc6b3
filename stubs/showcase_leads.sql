-- Stand-in for the showcase site's lead tables. The showcase site (the public site where gyms ask for a version) is
-- another program, not here; the super admin's provisioning from a version request
-- (VersionRequestProvisioning in src/Services/TenantPaymentService.cs) reads and converts its leads. These are only
-- the columns that the program's SQL uses. Apply it to the program's database (README).
CREATE TABLE IF NOT EXISTS public.showcase_leads (
    id               uuid        PRIMARY KEY,
    version          integer     NOT NULL DEFAULT 1,
    status           text        NOT NULL DEFAULT 'New',
    provision_hash   text,
    provision_result text,
    converted_gym_id uuid,
    updated_at       timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS public.showcase_lead_audit (
    lead_id     uuid  NOT NULL REFERENCES public.showcase_leads (id),
    actor_id    uuid  NOT NULL,
    before_data jsonb NOT NULL,
    after_data  jsonb NOT NULL
);
